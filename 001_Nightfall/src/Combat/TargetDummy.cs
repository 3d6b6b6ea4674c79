/*
 * Practice target driven entirely by its Health's events. It flashes on damage, tips over and
 * disables its colliders on death, and stands back up on revive. While alive it can sway sideways
 * along its starting right axis. Only the server runs the timer that calls Revive after
 * respawnDelay, so other peers just follow the events. Subscribing in OnEnable and unsubscribing
 * in OnDisable limits event handling to when the component is enabled.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Nightfall.Combat
{
    [RequireComponent(typeof(Health))]
    public class TargetDummy : MonoBehaviour
    {
        [SerializeField] private float respawnDelay = 3f;
        [SerializeField] private float moveDistance;
        [SerializeField] private float moveSpeed = 2.5f;
        [SerializeField] private Color hitFlashColor = Color.white;

        private Health _health;
        private Renderer[] _renderers;
        private Collider[] _colliders;
        /// <summary>
        /// Per-renderer colours captured once in Awake, so the flash can blend back to each
        /// original.
        /// </summary>
        private Color[] _baseColors;
        private MaterialPropertyBlock _block;
        private Vector3 _startPos;
        private Quaternion _startRot;
        private float _flash;
        private Coroutine _fall;
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// False when no NetworkManager exists, so offline the dummy never revives itself.
        /// </summary>
        private static bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        private void Awake()
        {
            _health = GetComponent<Health>();
            _renderers = GetComponentsInChildren<Renderer>();
            _colliders = GetComponentsInChildren<Collider>();
            _block = new MaterialPropertyBlock();
            _baseColors = new Color[_renderers.Length];
            for (int i = 0; i < _renderers.Length; i++)
            {
                Material m = _renderers[i].sharedMaterial;
                // Renderers without a material or a _BaseColor property fall back to white.
                _baseColors[i] = m != null && m.HasProperty(BaseColorId) ? m.GetColor(BaseColorId) : Color.white;
            }
            _startPos = transform.position;
            _startRot = transform.rotation;
        }

        private void OnEnable()
        {
            _health.Damaged += OnDamaged;
            _health.Died += OnDied;
            _health.Revived += OnRevived;
        }

        private void OnDisable()
        {
            _health.Damaged -= OnDamaged;
            _health.Died -= OnDied;
            _health.Revived -= OnRevived;
        }

        private void Update()
        {
            // A moveDistance of 0 disables the sway and also avoids dividing by zero below.
            if (!_health.IsDead && moveDistance > 0f)
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Server time while networking is listening keeps the sway in step across peers;
                // otherwise local Time.time is used.
                float t = nm != null && nm.IsListening ? nm.ServerTime.TimeAsFloat : Time.time;
                // Offset is D·sin(t·s/D), so peak speed is exactly moveSpeed. With speed 2.5 and
                // distance 5, it swings ±5 at 0.5 rad/s.
                transform.position = _startPos + _startRot * Vector3.right * (Mathf.Sin(t * moveSpeed / moveDistance) * moveDistance);
            }
            if (_flash > 0f)
            {
                // Decays at 8 per second, so a full flash fades in 0.125 s. The frame that reaches
                // 0 still applies, restoring the base colours.
                _flash = Mathf.MoveTowards(_flash, 0f, Time.deltaTime * 8f);
                ApplyFlash();
            }
        }

        private void OnDamaged(DamageInfo info)
        {
            _flash = 1f;
            ApplyFlash();
        }

        private void ApplyFlash()
        {
            for (int i = 0; i < _renderers.Length; i++)
            {
                // One block is reused for every renderer; each SetPropertyBlock takes the colour
                // set just before it.
                _block.SetColor(BaseColorId, Color.Lerp(_baseColors[i], hitFlashColor, _flash));
                _renderers[i].SetPropertyBlock(_block);
            }
        }

        private void OnDied(DamageInfo info)
        {
            // Stops an earlier fall so two coroutines never drive the rotation at once.
            if (_fall != null) StopCoroutine(_fall);
            _fall = StartCoroutine(FallRoutine(info.Direction));
            if (IsServer) StartCoroutine(ServerReviveRoutine());
        }

        /// <summary>
        /// Cancels an unfinished fall and snaps back to the start rotation; position is left to the
        /// sway in Update.
        /// </summary>
        private void OnRevived()
        {
            if (_fall != null) StopCoroutine(_fall);
            transform.rotation = _startRot;
            foreach (Collider c in _colliders) c.enabled = true;
        }

        private IEnumerator FallRoutine(Vector3 hitDirection)
        {
            // Colliders go off first, so the falling dummy can no longer be hit.
            foreach (Collider c in _colliders) c.enabled = false;
            Vector3 away = Vector3.ProjectOnPlane(hitDirection, Vector3.up);
            // A vertical or zero hit direction (for example straight up) has no horizontal part,
            // so the dummy falls backward instead.
            if (away.sqrMagnitude < 0.001f) away = -transform.forward;
            Vector3 axis = Vector3.Cross(Vector3.up, away.normalized);
            Quaternion from = transform.rotation;
            // The axis is horizontal and perpendicular to the push, so the dummy tilts 85° within
            // the vertical plane of the hit.
            Quaternion to = Quaternion.AngleAxis(85f, axis) * from;
            // t advances by deltaTime / 0.3, so the fall takes about 0.3 s; t·t makes it
            // accelerate.
            for (float t = 0f; t < 1f; t += Time.deltaTime / 0.3f)
            {
                transform.rotation = Quaternion.Slerp(from, to, t * t);
                yield return null;
            }
            // The loop exits before t reaches 1, so the exact end pose is set afterward.
            transform.rotation = to;
        }

        private IEnumerator ServerReviveRoutine()
        {
            yield return new WaitForSeconds(respawnDelay);
            _health.Revive();
        }
    }
}
