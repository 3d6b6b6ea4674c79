using System.Collections.Generic;
using Nightfall.Game;
using Nightfall.Networking;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Der Herzschlagsensor als Tablet in der linken Hand: zeigt Gegner im Umkreis als
    /// pulsierende Punkte, die eigene Blickrichtung zeigt nach oben.
    /// </summary>
    public class HeartbeatTablet : MonoBehaviour
    {
        private const float Range = 35f;
        private const float PulseInterval = 1.4f;
        private const float ScreenRadius = 120f;
        private const int MaxBlips = 12;

        // Held low and left in the view; lowered it sits out of sight under the frame.
        private static readonly Vector3 RaisedPosition = new Vector3(-0.13f, -0.17f, 0.36f);
        private static readonly Vector3 LoweredPosition = new Vector3(-0.2f, -0.5f, 0.26f);
        private static readonly Color BodyColor = new Color(0.12f, 0.13f, 0.15f);
        private static readonly Color Phosphor = new Color(0.4f, 0.85f, 0.75f);

        /// <summary>Raised while true, lowered and hidden while false.</summary>
        public bool Shown { get; set; }
        /// <summary>Where the left hand holds the tablet.</summary>
        public Transform HandGrip { get; private set; }
        /// <summary>How far the left hand follows the grip: 0 lowered, 1 fully raised.</summary>
        public float HandWeight { get; private set; }

        private PlayerNetwork _owner;
        private GameObject _model;
        private RectTransform _blipRoot;
        private Image[] _blips;
        private Text _contacts;
        private float _raise;
        private float _lastPulse = float.NegativeInfinity;
        private readonly List<(Vector2 pos, Color color)> _found = new List<(Vector2, Color)>();

        /// <summary>Builds the tablet into the owner's first-person view, lowered.</summary>
        public static HeartbeatTablet Create(PlayerNetwork owner)
        {
            if (owner == null) return null;
            // Beside the weapon and arms in the first-person view, so it hides with them on death.
            var arms = owner.GetComponentInChildren<Operators.FirstPersonArms>(true);
            Camera cam = owner.GetComponentInChildren<Camera>(true);
            Transform view = arms != null ? arms.transform.parent : cam != null ? cam.transform : owner.transform;

            var go = new GameObject("HeartbeatTablet");
            go.transform.SetParent(view, false);
            go.layer = view.gameObject.layer;
            var tablet = go.AddComponent<HeartbeatTablet>();
            tablet._owner = owner;
            tablet.Build();
            tablet.Pose(0f);
            return tablet;
        }

        private void Build()
        {
            _model = new GameObject("Model");
            _model.transform.SetParent(transform, false);

            // Body: a thin slab facing the eye (its +Z points away from the camera).
            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Body";
            Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(_model.transform, false);
            body.transform.localPosition = new Vector3(0f, 0f, 0.008f);
            body.transform.localScale = new Vector3(0.2f, 0.145f, 0.014f);
            var renderer = body.GetComponent<Renderer>();
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            material.SetColor("_BaseColor", BodyColor);
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // The left hand grips the left edge, a little below the middle.
            var grip = new GameObject("HandGrip").transform;
            grip.SetParent(_model.transform, false);
            grip.localPosition = new Vector3(-0.105f, -0.02f, 0.01f);
            HandGrip = grip;

            // Screen: 300 × 220 px on 0.18 × 0.13 m, just in front of the body.
            var screen = World2D.Create(_model.transform, new Vector3(0f, 0f, -0.001f), new Vector2(300f, 220f),
                1700f, World2DMode.Fixed);
            var content = screen.Content;
            var center = new Vector2(0.5f, 0.5f);
            UiFactory.Image("Back", content, center, center, Vector2.zero, new Vector2(300f, 220f), new Color(0.02f, 0.05f, 0.05f, 1f));
            // Range rings at a third, two thirds and the full range; the owner sits in the middle.
            for (int i = 1; i <= 3; i++)
            {
                float d = ScreenRadius * 2f * i / 3f;
                UiFactory.Image("Ring" + i, content, center, center, new Vector2(0f, -10f), new Vector2(d, d),
                    Phosphor.WithAlpha(0.25f)).sprite = NfSprites.Ring(128, 0.03f);
            }
            UiFactory.Image("Self", content, center, center, new Vector2(0f, -10f), new Vector2(10f, 10f), Phosphor)
                .sprite = NfSprites.Diamond(32);

            _blipRoot = UiFactory.Rect("Blips", content, center, center, new Vector2(0f, -10f), Vector2.zero);
            _blips = new Image[MaxBlips];
            for (int i = 0; i < MaxBlips; i++)
            {
                _blips[i] = UiFactory.Image("Blip", _blipRoot, center, center, Vector2.zero, new Vector2(16f, 16f), Color.clear);
                _blips[i].sprite = NfSprites.Circle(64);
                _blips[i].gameObject.SetActive(false);
            }

            var title = UiFactory.Text("Title", content, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(8f, -4f),
                new Vector2(200f, 18f), 13, TextAnchor.UpperLeft, FontStyle.Bold, false);
            title.text = $"HERZSCHLAG  <color=#8F98A5>{Range:0} m</color>";
            title.color = Phosphor;
            _contacts = UiFactory.Text("Contacts", content, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-8f, -4f),
                new Vector2(140f, 18f), 13, TextAnchor.UpperRight, FontStyle.Bold, false);
            _contacts.color = Phosphor;

            NfLayers.SetLayerRecursively(_model, gameObject.layer);
            _model.SetActive(false);
        }

        private void Update()
        {
            if (_owner == null) return;
            // Raising and lowering each take a quarter of a second.
            _raise = Mathf.MoveTowards(_raise, Shown ? 1f : 0f, Time.deltaTime * 4f);
            Pose(Ease.InOutCubic(_raise));
            bool visible = _raise > 0f;
            if (_model.activeSelf != visible) _model.SetActive(visible);
            if (!visible)
            {
                // A fresh raise pings at once instead of showing the last, stale picture.
                _lastPulse = float.NegativeInfinity;
                return;
            }

            if (Time.time - _lastPulse >= PulseInterval)
            {
                _lastPulse = Time.time;
                Scan();
            }

            // Each ping swells and fades over the interval, like a heartbeat.
            float glow = Ease.Pulse((Time.time - _lastPulse) / PulseInterval);
            for (int i = 0; i < _blips.Length; i++)
            {
                bool on = i < _found.Count;
                if (_blips[i].gameObject.activeSelf != on) _blips[i].gameObject.SetActive(on);
                if (!on) continue;
                _blips[i].rectTransform.anchoredPosition = _found[i].pos;
                _blips[i].color = _found[i].color.WithAlpha(0.35f + 0.65f * glow);
                _blips[i].rectTransform.localScale = Vector3.one * (0.8f + 0.4f * glow);
            }
        }

        /// <summary>Takes the picture of this ping: every living enemy within range.</summary>
        private void Scan()
        {
            _found.Clear();
            Transform me = _owner.transform;
            foreach (PlayerNetwork p in PlayerNetwork.All)
            {
                if (_found.Count >= MaxBlips) break;
                if (p == null || p == _owner || !p.IsSpawned || p.Health == null || p.Health.IsDead) continue;
                // Without a team everyone else counts as an enemy.
                if (KillAwards.SameTeam(_owner, p)) continue;
                Vector3 offset = (p.transform.position - me.position).Flat();
                if (offset.magnitude > Range) continue;
                // In the owner's frame: right is +x, ahead is up on the screen.
                Vector3 local = me.InverseTransformDirection(offset);
                Vector2 pos = new Vector2(local.x, local.z) / Range * ScreenRadius;
                _found.Add((pos, Teams.Color(p.Team.Value)));
            }
            _contacts.text = _found.Count == 0 ? "KEIN KONTAKT"
                : _found.Count == 1 ? "1 KONTAKT" : $"{_found.Count} KONTAKTE";
        }

        private void Pose(float t)
        {
            HandWeight = t;
            transform.localPosition = Vector3.Lerp(LoweredPosition, RaisedPosition, t);
            // Raised, the screen faces the eye straight on.
            transform.localRotation = Quaternion.Slerp(Quaternion.Euler(60f, -20f, 0f),
                Quaternion.LookRotation(RaisedPosition), t);
        }
    }
}
