using System.Collections.Generic;
using Nightfall.Game;
using Nightfall.Networking;
using Nightfall.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Namen über den anderen Spielern, in Teamfarbe. Mitspieler sind immer zu sehen,
    /// Gegner nur in Sichtlinie und nicht mit „Kaltblütig“.
    /// </summary>
    public class NameplateHud : MonoBehaviour
    {
        private const float FriendlyRange = 80f;
        private const float EnemyRange = 45f;

        private class Plate
        {
            public RectTransform Root;
            public Text Name;
            public CanvasGroup Group;
        }

        private RectTransform _canvas;
        private readonly Dictionary<PlayerNetwork, Plate> _plates = new Dictionary<PlayerNetwork, Plate>();
        private readonly List<PlayerNetwork> _gone = new List<PlayerNetwork>();

        private void Start()
        {
            // Below the player HUD (10), so crosshair and hit markers draw over the names.
            _canvas = (RectTransform)UiFactory.Canvas("Nameplates", transform, 7).transform;
        }

        private void LateUpdate()
        {
            if (_canvas == null) return;
            PlayerNetwork local = PlayerNetwork.Local;
            Camera cam = local != null ? local.GetComponentInChildren<Camera>() : null;
            if (cam == null) cam = Camera.main;

            // Plates of avatars that left are dropped.
            _gone.Clear();
            foreach (var kv in _plates)
                if (kv.Key == null || !PlayerNetwork.All.Contains(kv.Key)) _gone.Add(kv.Key);
            foreach (PlayerNetwork p in _gone)
            {
                if (_plates[p].Root != null) Destroy(_plates[p].Root.gameObject);
                _plates.Remove(p);
            }

            float dt = Time.deltaTime;
            foreach (PlayerNetwork p in PlayerNetwork.All)
            {
                if (p == null || p == local) continue;
                if (!_plates.TryGetValue(p, out Plate plate)) _plates[p] = plate = CreatePlate();

                bool show = false;
                Vector2 pos = Vector2.zero;
                if (local != null && cam != null && p.IsSpawned && p.Health != null && !p.Health.IsDead)
                {
                    Vector3 head = HeadPoint(p);
                    float distance = Vector3.Distance(cam.transform.position, head);
                    bool friendly = KillAwards.SameTeam(local, p);
                    show = friendly
                        ? distance <= FriendlyRange
                        : distance <= EnemyRange && !ColdBlooded(p) && NfQuery.LineOfSight(cam.transform.position, head);
                    // Behind the camera the projection is mirrored, so the plate hides there.
                    show = show && NfQuery.WorldToCanvas(cam, head, _canvas, out pos);
                    if (show)
                    {
                        plate.Name.text = $"<size=11><color=#9AA6B8>{p.Level.Value}</color></size>  {p.DisplayName}";
                        // Own side blue, the other red, as on the match HUD (Kaltblütig hides the red name).
                        plate.Name.color = Teams.Color(friendly ? 0 : 1);
                        // Far plates shrink a little, down to 70 % at the edge of the range.
                        float scale = Mathf.Lerp(1f, 0.7f, distance / (friendly ? FriendlyRange : EnemyRange));
                        plate.Root.localScale = Vector3.one * scale;
                    }
                }

                if (show) plate.Root.anchoredPosition = pos;
                // Plates fade in and out over about a tenth of a second instead of popping.
                plate.Group.alpha = Mathf.MoveTowards(plate.Group.alpha, show ? 1f : 0f, dt * 8f);
                bool active = plate.Group.alpha > 0f;
                if (plate.Root.gameObject.activeSelf != active) plate.Root.gameObject.SetActive(active);
            }
        }

        /// <summary>Just above the figure's head; without a rig, from the pose the avatar publishes.</summary>
        private static Vector3 HeadPoint(PlayerNetwork p)
        {
            var rig = p.ActiveRig;
            Transform head = rig != null ? rig.Bone(HumanBodyBones.Head) : null;
            if (head != null) return head.position + Vector3.up * 0.45f;
            return p.transform.position + Vector3.up * (2.1f - 1.4f * p.ProneBlend);
        }

        /// <summary>The Cold-Blooded perk hides this player's name from enemies.</summary>
        private static bool ColdBlooded(PlayerNetwork p)
        {
            var loadout = p.GetComponent<PlayerLoadout>();
            return loadout != null && loadout.IsSpawned && Perks.Has(loadout.Perks.Value, PerkEffect.ColdBlooded);
        }

        private Plate CreatePlate()
        {
            // Anchored at the canvas's lower left, so the canvas position from WorldToCanvas is
            // the anchored position as it is.
            RectTransform root = UiFactory.Rect("Nameplate", _canvas, Vector2.zero, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(260f, 24f));
            var group = root.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = false;
            Text name = UiFactory.Text("Name", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(260f, 24f), 15, TextAnchor.MiddleCenter, FontStyle.Bold);
            root.gameObject.SetActive(false);
            return new Plate { Root = root, Name = name, Group = group };
        }
    }
}
