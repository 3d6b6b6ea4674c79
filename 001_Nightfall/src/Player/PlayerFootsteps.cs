using Nightfall.Networking;
using Nightfall.Game;
using Nightfall.Weapons;
using UnityEngine;

namespace Nightfall.Player
{
    /// <summary>
    /// Distanzbasierte Schritte. Arbeitet mit CharacterController, ohne Animation Events. Eigene Figur
    /// leiser, der Schall von Gegnern klar aus der Richtung. Das Material des Bodens waehlt das Sample.
    /// </summary>
    public class PlayerFootsteps : MonoBehaviour
    {
        [SerializeField] private float minSpeed = 1.2f;

        // Meter zwischen Schritten bei normalem Lauf.
        [SerializeField] private float stepLength = 2.1f;
        [SerializeField] private float ownVolume = 0.35f;
        [SerializeField] private float otherVolume = 0.85f;

        /// <summary>
        /// Shared by every instance and reused each frame. Only the first four hits are seen, so
        /// more than four colliders under the feet can hide the ground.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[4];

        private Vector3 _lastPosition;
        private float _distance;
        private bool _isLocal;
        private PlayerLoadout _loadout;

        private void Start()
        {
            _lastPosition = transform.position;
            PlayerNetwork network = GetComponent<PlayerNetwork>();
            _isLocal = network != null && network.IsOwner;
            _loadout = GetComponentInParent<PlayerLoadout>();
        }

        private void Update()
        {
            Vector3 position = transform.position;
            Vector3 delta = position - _lastPosition;
            _lastPosition = position;

            // Guards the division below against a zero frame time.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            float speed = new Vector2(delta.x, delta.z).magnitude / dt;

            // Teleports spawns, zero movement the lobby idle. Neither of them is a step.
            if (speed < minSpeed || speed > 15f || !Grounded(out RaycastHit ground))
            {
                // Partial progress is capped at 60% of a step, not cleared. After landing or
                // stopping, the next step comes sooner without firing at once.
                _distance = Mathf.Min(_distance, stepLength * 0.6f);
                return;
            }

            _distance += speed * dt;

            // Faster movement lands sooner, so a sprint steps in a faster rhythm.
            float pace = stepLength * Mathf.Lerp(0.85f, 1.2f, Mathf.InverseLerp(4.5f, 7.5f, speed));
            if (_distance < pace) return;
            // Overshoot past the pace is dropped, so low frame rates stretch the rhythm slightly.
            _distance = 0f;

            AudioLibrary library = AudioLibrary.Instance;
            if (library == null) return;

            AudioClip[] clips = IsWood(ground) ? library.footstepWood : library.footstepConcrete;
            // Below 3 m/s, which means walking or crouching, steps play at half volume.
            float quietness = speed < 3f ? 0.5f : 1f;
            float volume = (_isLocal ? ownVolume : otherVolume) * quietness;

            // Ninja perk: soundless feet, heard only at point-blank range.
            if (!_isLocal && _loadout != null && _loadout.IsSpawned
                && Perks.Has(_loadout.Perks.Value, PerkEffect.Ninja))
                volume *= 0.2f;

            AudioLibrary.PlayAt(AudioLibrary.Pick(clips), position, volume, 0.08f, 35f);
        }

        // Short ray down from just above the feet; own colliders are skipped, the nearest hit wins.
        private bool Grounded(out RaycastHit ground)
        {
            ground = default;
            // The ray starts 0.3 m above the pivot and runs 0.6 m, so it reaches 0.3 m below the
            // feet.
            int count = Physics.RaycastNonAlloc(transform.position + Vector3.up * 0.3f, Vector3.down, Hits,
                0.6f, NfLayers.WorldMask, QueryTriggerInteraction.Ignore);
            float distance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                // Without the IsChildOf check, the player's own capsule or body colliders would
                // count as ground.
                if (Hits[i].distance < distance && !Hits[i].collider.transform.IsChildOf(transform))
                {
                    distance = Hits[i].distance;
                    ground = Hits[i];
                }
            }
            return distance < float.MaxValue;
        }

        private static bool IsWood(RaycastHit ground)
        {
            Renderer groundRenderer = ground.collider.GetComponent<Renderer>();
            // The shared material name is used first. If there is no renderer or material, the
            // collider's own name is matched instead.
            string name = groundRenderer != null && groundRenderer.sharedMaterial != null
                ? groundRenderer.sharedMaterial.name : ground.collider.name;
            // Contains is case-sensitive, so "wood" in lower case falls back to concrete.
            return name.Contains("Crate") || name.Contains("Wood") || name.Contains("Plank");
        }
    }
}
