/*
 * Shows the local player's field-upgrade charge as a ring, polling PlayerNetwork.Local and its
 * PlayerLoadout every frame rather than subscribing to events. Build creates the ring, core, key
 * and name once in Start; Update decides visibility, then drives a lazily created HeartbeatTablet
 * and, only while the widget is shown, the labels, fill and colours.
 */
using Nightfall.Equipment;
using Nightfall.Networking;
using Nightfall.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// The field-upgrade charge, bottom right: a ring that fills from empty to
    /// ready, with its key printed under it and its name above it.
    /// Ready reads bright green, spent reads dim, so it's never a guess.
    /// </summary>
    public class GadgetHud : MonoBehaviour
    {
        /// <summary>
        /// Tint for ring and core once charged; while charging they switch to translucent white
        /// instead.
        /// </summary>
        static readonly Color Ready = new Color(.40f, .85f, .75f);

        RectTransform _root;
        Text _key, _name;
        Image _ring, _core;
        HeartbeatTablet _tablet;

        void Start()
        {
            Build();
        }

        void Build()
        {
            var canvas = UiFactory.Canvas("Gadget", transform, 9);
            var bottomRight = new Vector2(1, 0);
            _root = UiFactory.Rect("FieldUpgrade", canvas.transform, bottomRight, bottomRight, new Vector2(-530, 22), new Vector2(56, 56));

            // Backing + a thin ring that fills as the charge comes back.
            UiFactory.Image("Back", _root, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(52, 52),
                new Color(0, 0, 0, .45f)).sprite = NfSprites.Circle(128);
            _ring = UiFactory.Image("Ring", _root, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(56, 56), Ready);
            _ring.sprite = NfSprites.Ring(128, 0.1f);
            // A radial fill from the top running clockwise turns fillAmount into an arc, so 0.25
            // draws the quarter from twelve to three o'clock.
            _ring.type = Image.Type.Filled;
            _ring.fillMethod = Image.FillMethod.Radial360;
            _ring.fillOrigin = (int)Image.Origin360.Top;
            _ring.fillClockwise = true;
            _core = UiFactory.Image("Core", _root, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(18, 18), Ready);
            _core.sprite = NfSprites.Diamond(64);

            _key = UiFactory.Text("Key", _root, new Vector2(.5f, 0), new Vector2(.5f, 1), new Vector2(0, 2), new Vector2(60, 16), 12, TextAnchor.LowerCenter, FontStyle.Bold);
            _key.color = UiFactory.Muted;
            _name = UiFactory.Text("Name", _root, new Vector2(.5f, 1), new Vector2(.5f, 0), new Vector2(0, 4), new Vector2(200, 16), 11, TextAnchor.LowerCenter, FontStyle.Bold);
            _name.color = UiFactory.Muted;
        }

        void Update()
        {
            var local = PlayerNetwork.Local;
            var loadout = local != null ? local.GetComponent<PlayerLoadout>() : null;
            // Hidden with no local player, an unspawned loadout, no gadget or a dead player; a
            // non-null loadout implies local is non-null too.
            bool show = loadout != null && loadout.IsSpawned && loadout.Gadget.Value != FieldGadget.None
                        && !local.Health.IsDead;
            if (_root.gameObject.activeSelf != show) _root.gameObject.SetActive(show);

            // Heartbeat sensor: the pad shows while the sensor is active and the
            // hands are free — not reloading, aiming, sprinting, priming,
            // throwing or meleeing.
            bool padOk = show && loadout.Gadget.Value == FieldGadget.HeartbeatSensor && loadout.SensorActive;
            if (padOk)
            {
                var equip = local.GetComponent<PlayerEquipment>();
                var motor = local.GetComponent<Nightfall.Player.PlayerMotor>();
                // AimProgress below 0.15 still counts as free hands, so the pad survives only the
                // very start of raising the sights.
                padOk = !local.Weapon.IsReloading && local.Weapon.AimProgress < .15f
                        && !motor.IsSprinting && !equip.IsPriming && !equip.IsThrowing && !equip.IsMeleeing;
            }
            // The tablet is created once, on the first frame the pad is allowed, and kept;
            // afterwards only Shown changes.
            if (padOk && _tablet == null) _tablet = HeartbeatTablet.Create(local);
            if (_tablet != null) _tablet.Shown = padOk;

            // The tablet was updated before this return, so it also hides while the whole widget
            // is hidden.
            if (!show) return;
            var g = loadout.Gadget.Value;
            bool ready = loadout.GadgetReady;
            string keyLabel = "F";
            // With several entries for the field id the last one wins; with none the label stays
            // F.
            foreach (var e in InputBindings.Entries) if (e.Id == "field") keyLabel = InputBindings.Display(e).ToUpperInvariant();
            _key.text = $"[{keyLabel}]";
            _name.text = FieldGadgets.Name(g).ToUpperInvariant() + (padOk ? "  <color=#66D9BF>AN</color>" : "");

            // Progress is clamped to 0..1, so a value of 0.6 fills 60% of the ring.
            float charge = Mathf.Clamp01(loadout.GadgetCooldownProgress);
            _ring.fillAmount = charge;
            _ring.color = ready ? Ready : new Color(1, 1, 1, .45f);
            _core.color = ready ? Ready : new Color(1, 1, 1, .3f);
        }
    }
}
