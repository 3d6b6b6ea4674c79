using Nightfall.Accounts;
using Nightfall.Equipment;
using Nightfall.Networking;
using Nightfall.Player;
using Nightfall.Weapons;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Klassenwahl im Match auf B: die freigeschalteten Klassen zum Anklicken oder per Zifferntaste.
    /// Die Wahl gilt ab dem nächsten Einsatz, kurz nach dem Spawn auch sofort.
    /// </summary>
    public class ClassSelectHud : MonoBehaviour
    {
        private const float RowHeight = 58f;

        private InputAction _toggle;
        private InputAction[] _digits;

        private GameObject _root;
        private Text _subtitle;
        private RectTransform _list;
        private Text _hint;
        private Text _notice;
        private float _noticeUntil;
        private bool _open;

        private void Awake()
        {
            // Not part of the player's input reader: B is read here, next to the menu it opens.
            _toggle = new InputAction("ClassSelect", InputActionType.Button);
            _toggle.AddBinding("<Keyboard>/b");
            _toggle.AddBinding("<Gamepad>/select");
            _digits = new InputAction[ClassLoadouts.Count];
            for (int i = 0; i < _digits.Length; i++)
                _digits[i] = new InputAction("Class" + (i + 1), InputActionType.Button, "<Keyboard>/digit" + (i + 1));
        }

        private void OnEnable()
        {
            _toggle.Enable();
            foreach (InputAction a in _digits) a.Enable();
        }

        private void OnDisable()
        {
            _toggle.Disable();
            foreach (InputAction a in _digits) a.Disable();
        }

        private void OnDestroy()
        {
            _toggle.Dispose();
            foreach (InputAction a in _digits) a.Dispose();
        }

        private void Start()
        {
            Build();
        }

        private void Update()
        {
            if (_root == null) return;
            PlayerNetwork local = PlayerNetwork.Local;
            PlayerLoadout loadout = local != null ? local.GetComponent<PlayerLoadout>() : null;
            bool available = loadout != null && loadout.IsSpawned;
            if (!available && _open) Close(null);

            // A key being captured for the bindings is not a menu key.
            if (available && !InputBindings.SuppressInput)
            {
                if (_toggle.WasPressedThisFrame())
                {
                    if (_open) Close(local);
                    else Open(loadout);
                }
                // B alone closes: Esc stays the pause key (in the range it leads back to the menu).
                else if (_open)
                {
                    for (int i = 0; i < _digits.Length; i++)
                        if (_digits[i].WasPressedThisFrame()) { Select(i); break; }
                }
            }

            if (_open) _subtitle.text = SwapText(loadout);

            // Between lives a hint names the class of the next spawn and the key to change it.
            bool dead = available && local.Health != null && local.Health.IsDead;
            bool hint = dead && !_open;
            if (_hint.gameObject.activeSelf != hint) _hint.gameObject.SetActive(hint);
            if (hint) _hint.text = $"KLASSE: <color=#FFFFFF>{ClassLoadouts.ActiveClass.name}</color>   <color=#FF9E38>[B]</color> WECHSELN";

            bool notice = Time.time < _noticeUntil && available;
            if (_notice.gameObject.activeSelf != notice) _notice.gameObject.SetActive(notice);
        }

        private static string SwapText(PlayerLoadout loadout) => loadout != null && loadout.CanSwapClassNow
            ? "Wechsel gilt sofort" : "Wechsel gilt ab dem nächsten Einsatz";

        private void Open(PlayerLoadout loadout)
        {
            _open = true;
            Fill();
            _subtitle.text = SwapText(loadout);
            _root.SetActive(true);
            // The pointer is needed for the buttons; gameplay input rests while it is free.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void Close(PlayerNetwork local)
        {
            _open = false;
            _root.SetActive(false);
            // Back in the game: the reader locks the cursor and waits for the fire button to be
            // released, so the closing click never fires a shot.
            PlayerInputReader input = local != null ? local.GetComponent<PlayerInputReader>() : null;
            if (input != null) input.LockCursor();
        }

        private void Select(int index)
        {
            // Slots beyond the player's level stay locked.
            if (index >= Mathf.Min(ClassLoadouts.Count, Progression.ClassSlots)) return;
            PlayerNetwork local = PlayerNetwork.Local;
            PlayerLoadout loadout = local != null ? local.GetComponent<PlayerLoadout>() : null;
            bool now = loadout != null && loadout.CanSwapClassNow;
            // Setting the active class stores it and sends it to the server, which applies it at
            // the next spawn, or at once while a swap is still allowed.
            ClassLoadouts.Active = index;
            _notice.text = $"{ClassLoadouts.ActiveClass.name}  <color=#9AA6B8>·  {(now ? "AUSGERÜSTET" : "BEIM NÄCHSTEN EINSATZ")}</color>";
            _noticeUntil = Time.time + 3f;
            Close(local);
        }

        /// <summary>One row per class, rebuilt on every opening so names and unlocks are current.</summary>
        private void Fill()
        {
            _list.DestroyChildren();
            WeaponCatalog catalog = WeaponCatalog.Load();
            int slots = Mathf.Min(ClassLoadouts.Count, Progression.ClassSlots);
            int active = ClassLoadouts.Active;
            var top = new Vector2(0.5f, 1f);
            for (int i = 0; i < ClassLoadouts.Count; i++)
            {
                ClassLoadout c = ClassLoadouts.Get(i);
                bool locked = i >= slots;
                int index = i;
                Button b = UiFactory.Button("Class" + (i + 1), _list, top, new Vector2(0f, -RowHeight * (i + 0.5f)),
                    new Vector2(720f, RowHeight - 6f), $"{i + 1}   {c.name}", () => Select(index), i == active);
                b.interactable = !locked;
                Text label = b.GetComponentInChildren<Text>(true);
                label.alignment = TextAnchor.UpperLeft;
                label.fontSize = 20;
                label.rectTransform.anchoredPosition = new Vector2(18f, -6f);

                string detail;
                if (locked)
                    detail = $"GESPERRT  ·  AB LEVEL {Progression.ClassSlotLevel(i)}";
                else
                {
                    WeaponData weapon = catalog != null ? catalog.Get(c.primary) : null;
                    detail = Item(weapon != null ? weapon.displayName : "—", Progression.WeaponLevel(c.primary))
                             + "  ·  " + Item(EquipmentCatalog.Get(c.lethal).Name, Progression.EquipmentLevel(c.lethal))
                             + "  ·  " + Item(EquipmentCatalog.Get(c.tactical).Name, Progression.EquipmentLevel(c.tactical))
                             + "  ·  " + Item(FieldGadgets.Name(c.gadget), FieldGadgets.Level(c.gadget));
                }
                var bottomLeft = new Vector2(0f, 0f);
                Text sub = UiFactory.Text("Detail", b.transform, bottomLeft, bottomLeft, new Vector2(36f, 6f), new Vector2(660f, 18f),
                    13, TextAnchor.LowerLeft, FontStyle.Normal, false);
                sub.text = detail;
                sub.color = i == active ? new Color(0.08f, 0.06f, 0.04f, 0.85f) : UiFactory.Muted;
            }
        }

        /// <summary>
        /// A part the player has not reached yet is marked; the spawn then falls back to the
        /// starting gear for it.
        /// </summary>
        private static string Item(string name, int level) => Progression.Level >= level
            ? name.ToUpperInvariant() : $"{name.ToUpperInvariant()} <color=#FF5245>(LEVEL {level})</color>";

        private void Build()
        {
            // Above the player HUD and the kill cam, below full-screen status effects.
            var canvas = UiFactory.Canvas("ClassSelect", transform, 20);
            var center = new Vector2(0.5f, 0.5f);
            float height = RowHeight * ClassLoadouts.Count + 130f;
            var panel = UiFactory.Image("Panel", canvas.transform, center, center, Vector2.zero, new Vector2(780f, height), UiFactory.Panel);
            _root = panel.gameObject;
            var top = new Vector2(0.5f, 1f);
            var title = UiFactory.Text("Title", panel.transform, top, top, new Vector2(0f, -18f), new Vector2(740f, 34f),
                28, TextAnchor.UpperCenter, FontStyle.Bold);
            title.text = "KLASSE WÄHLEN";
            _subtitle = UiFactory.Text("Subtitle", panel.transform, top, top, new Vector2(0f, -56f), new Vector2(740f, 20f),
                15, TextAnchor.UpperCenter);
            _subtitle.color = UiFactory.Accent;
            _list = UiFactory.Rect("Classes", panel.transform, top, top, new Vector2(0f, -88f), new Vector2(740f, RowHeight * ClassLoadouts.Count));
            var bottom = new Vector2(0.5f, 0f);
            var keys = UiFactory.Text("Keys", panel.transform, bottom, bottom, new Vector2(0f, 12f), new Vector2(740f, 18f),
                13, TextAnchor.LowerCenter);
            keys.text = $"[1–{ClassLoadouts.Count}] WÄHLEN     [B] SCHLIESSEN";
            keys.color = UiFactory.Muted;
            _root.SetActive(false);

            var hud = UiFactory.Canvas("ClassHint", transform, 11);
            _hint = UiFactory.Text("ClassHint", hud.transform, bottom, bottom, new Vector2(0f, 64f), new Vector2(700f, 24f),
                17, TextAnchor.LowerCenter, FontStyle.Bold);
            _hint.color = UiFactory.Muted;
            _hint.gameObject.SetActive(false);
            _notice = UiFactory.Text("ClassNotice", hud.transform, center, center, new Vector2(0f, -160f), new Vector2(700f, 26f),
                20, TextAnchor.MiddleCenter, FontStyle.Bold);
            _notice.color = UiFactory.Accent;
            _notice.gameObject.SetActive(false);
        }
    }
}
