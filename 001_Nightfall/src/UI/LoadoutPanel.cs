/*
 * Edits the player's class loadouts: a row of class tabs, a left column listing the edited class's
 * equipment, and a right column with a weapon preview and the choices for the selected row. Build
 * creates the panel, loads the weapon catalog and works on a clone of the active class, so nothing
 * is stored until Save hands a clone back to ClassLoadouts. Every edit runs through Change, which
 * marks the clone dirty and calls Refresh; Refresh destroys and rebuilds the tabs, rows and
 * choices from _index, _edit, _page and _slot. The static change events of ClassLoadouts,
 * Progression and WeaponProgress also call Refresh, and OnDestroy detaches from them.
 */
using System;
using System.Collections.Generic;
using Nightfall.Accounts;
using Nightfall.Equipment;
using Nightfall.Game;
using Nightfall.Weapons;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Klassen-Editor: Klassen-Plätze oben, links die Ausstattung der gewählten Klasse,
    /// rechts Waffenvorschau und die Auswahl für die angeklickte Zeile. Änderungen gelten
    /// erst nach SPEICHERN.
    /// </summary>
    public class LoadoutPanel : MonoBehaviour
    {
        /// <summary>
        /// The selected row, which decides what the choice list shows; Perk0 to Perk2 are
        /// consecutive, so Page.Perk0 + i and _page - Page.Perk0 convert between page and perk
        /// slot.
        /// </summary>
        private enum Page { Primary, PrimaryKit, SecondaryKit, Perk0, Perk1, Perk2, Lethal, Tactical, Gadget }

        /// <summary>
        /// Used for lock hints and for the rename error message.
        /// </summary>
        private static readonly Color LockColor = new Color(1f, 0.54f, 0.44f, 1f);
        /// <summary>
        /// Width of the left column's rows; OptionWidth is the width of the choice buttons.
        /// </summary>
        private const float RowWidth = 452f;
        private const float OptionWidth = 810f;

        /// <summary>
        /// The three containers that Refresh empties and refills on every call.
        /// </summary>
        private RectTransform _classes, _rows, _options;
        private InputField _nameField;
        private Text _title, _status, _weaponInfo, _optionsTitle;
        private Button _activeButton;
        private WeaponPreview _preview;
        private WeaponCatalog _catalog;

        /// <summary>
        /// Slot index of the class being edited; _edit is a clone of it and _dirty says whether
        /// that clone holds unsaved changes.
        /// </summary>
        private int _index;
        private ClassLoadout _edit;
        private bool _dirty;
        private Page _page;
        /// <summary>
        /// Attachment slot whose choices the kit pages list; set from a row click through FirstSlot
        /// or from a slot button.
        /// </summary>
        private AttachmentSlot _slot;

        /// <summary>
        /// Order matters: the catalog must be loaded before Refresh, because Weapon() reads it, and
        /// _edit must exist before BuildStatic, which fills the name field from _edit.name.
        /// </summary>
        public static GameObject Build(Transform parent, UnityAction onBack)
        {
            RectTransform root = UiFactory.Rect("Loadout", parent, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            UiFactory.Stretch(root);
            LoadoutPanel panel = root.gameObject.AddComponent<LoadoutPanel>();
            panel._catalog = WeaponCatalog.Load();
            panel._index = ClassLoadouts.Active;
            panel._edit = ClassLoadouts.Get(panel._index).Clone();
            panel.BuildStatic(root, onBack);
            panel.Refresh();
            // Static events outlive the panel, so each handler is removed again in OnDestroy.
            ClassLoadouts.Changed += panel.OnClassesChanged;
            Progression.Changed += panel.Refresh;
            WeaponProgress.Changed += panel.Refresh;
            return root.gameObject;
        }

        private void OnDestroy()
        {
            ClassLoadouts.Changed -= OnClassesChanged;
            Progression.Changed -= Refresh;
            WeaponProgress.Changed -= Refresh;
        }

        /// <summary>
        /// Builds the parts that never change; the rows, choices and tabs containers are stretched
        /// over their parents, so their children are placed in the parent's coordinates.
        /// </summary>
        private void BuildStatic(RectTransform root, UnityAction onBack)
        {
            Vector2 topLeft = new Vector2(0f, 1f);
            UiFactory.Text("Title", root, topLeft, topLeft, new Vector2(90f, -128f), new Vector2(700f, 56f), 44, TextAnchor.UpperLeft, FontStyle.Bold).text = "LOADOUT";

            _classes = UiFactory.Rect("Classes", root, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            UiFactory.Stretch(_classes);

            // Left column: name, equipment rows, actions.
            Transform classPanel = UiFactory.Image("ClassPanel", root, topLeft, topLeft, new Vector2(90f, -262f), new Vector2(500f, 710f), UiFactory.Panel, raycast: true).transform;
            UiFactory.Image("Accent", classPanel, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(500f, 5f), UiFactory.Accent);
            _title = UiFactory.Text("ClassName", classPanel, topLeft, topLeft, new Vector2(24f, -16f), new Vector2(RowWidth, 40f), 28, TextAnchor.MiddleLeft, FontStyle.Bold);
            Label(classPanel, "NAME", new Vector2(24f, -66f));
            // Starts with the class name; only Rename reads it back.
            _nameField = UiFactory.Input("ClassNameField", classPanel, topLeft, new Vector2(174f, -104f), new Vector2(300f, 44f), "Klassenname", _edit.name, 18);
            UiFactory.Button("Rename", classPanel, topLeft, new Vector2(405f, -104f), new Vector2(142f, 44f), "UMBENENNEN", Rename);

            _rows = UiFactory.Rect("Rows", classPanel, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            UiFactory.Stretch(_rows);

            _status = UiFactory.Text("Status", classPanel, topLeft, topLeft, new Vector2(24f, -540f), new Vector2(RowWidth, 40f), 16, TextAnchor.MiddleLeft);
            _status.horizontalOverflow = HorizontalWrapMode.Wrap;
            _status.color = UiFactory.Muted;

            // Its label and interactable state are set again on every Refresh.
            _activeButton = UiFactory.Button("SetActive", classPanel, topLeft, new Vector2(250f, -610f), new Vector2(RowWidth, 46f), "ALS AKTIV SETZEN", SetActive);
            UiFactory.Button("Save", classPanel, topLeft, new Vector2(135f, -664f), new Vector2(222f, 46f), "SPEICHERN", Save, primary: true);
            UiFactory.Button("Back", classPanel, topLeft, new Vector2(365f, -664f), new Vector2(222f, 46f), "ZURÜCK", onBack);

            // Right column: weapon preview with its data, then the choices for the selected row.
            Transform choicePanel = UiFactory.Image("ChoicePanel", root, topLeft, topLeft, new Vector2(610f, -262f), new Vector2(850f, 710f), UiFactory.Panel, raycast: true).transform;
            UiFactory.Image("Accent", choicePanel, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(850f, 5f), UiFactory.Accent);
            _preview = WeaponPreview.Create(choicePanel, topLeft, topLeft, new Vector2(20f, -20f), new Vector2(440f, 220f));
            _weaponInfo = UiFactory.Text("WeaponInfo", choicePanel, topLeft, topLeft, new Vector2(484f, -24f), new Vector2(346f, 216f), 18, TextAnchor.UpperLeft);
            _weaponInfo.lineSpacing = 1.15f;
            _optionsTitle = UiFactory.Text("ChoiceTitle", choicePanel, topLeft, topLeft, new Vector2(20f, -256f), new Vector2(OptionWidth, 28f), 16, TextAnchor.MiddleLeft, FontStyle.Bold);
            _optionsTitle.color = UiFactory.Accent;
            _options = UiFactory.Rect("Choices", choicePanel, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            UiFactory.Stretch(_options);
        }

        /// <summary>
        /// Guards against a static event reaching a panel Unity has already destroyed.
        /// </summary>
        private void OnClassesChanged()
        {
            if (this == null) return;
            // Unsaved edits stay; otherwise the stored class may have changed underneath (data
            // loaded, rename).
            if (!_dirty) _edit = ClassLoadouts.Get(_index).Clone();
            Refresh();
        }

        private void Refresh()
        {
            // A static event can still reach a destroyed panel.
            if (this == null) return;
            // When the edited slot is at or beyond the number of open slots, the editor jumps to
            // the active class; Select discards unsaved edits.
            if (_index >= Progression.ClassSlots) Select(ClassLoadouts.Active);

            Clear(_classes);
            Clear(_rows);
            Clear(_options);
            BuildClassTabs();
            BuildRows();
            BuildOptions();

            // The class being edited is the active one: the title gets an AKTIV mark and the
            // button is disabled.
            bool active = _index == ClassLoadouts.Active;
            _title.text = active
                ? $"{_edit.name}  <size=16><color=#{UiFactory.Accent.ToHex()}>AKTIV</color></size>"
                : _edit.name;
            _activeButton.interactable = !active;
            _activeButton.GetComponentInChildren<Text>(true).text = active ? "AKTIVE KLASSE" : "ALS AKTIV SETZEN";

            // Only the secondary kit page previews the secondary weapon; all other pages preview
            // the primary.
            bool secondary = _page == Page.SecondaryKit;
            int weaponId = secondary ? _edit.secondary : _edit.primary;
            ulong kit = secondary ? _edit.secondaryKit : _edit.primaryKit;
            WeaponData weapon = Weapon(weaponId);
            _preview.Show(weapon, kit);
            _weaponInfo.text = WeaponInfo(weaponId, weapon, kit);
        }

        /// <summary>
        /// Walks from the last child down; because Destroy waits until the end of the frame,
        /// childCount stays the same during the loop.
        /// </summary>
        private static void Clear(Transform t)
        {
            // Hidden at once, since Destroy only takes effect at the end of the frame.
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                t.GetChild(i).gameObject.SetActive(false);
                Destroy(t.GetChild(i).gameObject);
            }
        }

        /// <summary>
        /// Discards any unsaved edits and reloads the slot from storage; the page is left alone, so
        /// callers set it.
        /// </summary>
        private void Select(int index)
        {
            _index = index;
            _edit = ClassLoadouts.Get(index).Clone();
            _dirty = false;
            _nameField.text = _edit.name;
            _status.text = "";
        }

        // ----- class slots -----

        private void BuildClassTabs()
        {
            Vector2 topLeft = new Vector2(0f, 1f);
            // Slots with an index of this count or more are still locked.
            int open = Progression.ClassSlots;
            for (int i = 0; i < ClassLoadouts.Count; i++)
            {
                // Copied for the lambda; the loop variable of a for loop is shared, so capturing i
                // would make every tab select ClassLoadouts.Count.
                int index = i;
                bool locked = i >= open;
                string name = ClassLoadouts.Get(i).name;
                // Second line of the tab: the unlock level for a locked slot, AKTIV for the active
                // one, otherwise nothing.
                string sub = locked ? $"AB LEVEL {Progression.ClassSlotLevel(i)}" : i == ClassLoadouts.Active ? "AKTIV" : "";
                // Tabs are 220 wide on a 228 step, so six of them end at x = 1450.
                Button tab = UiFactory.Button("Class" + i, _classes, topLeft, new Vector2(200f + i * 228f, -222f), new Vector2(220f, 52f),
                    sub.Length > 0 ? $"{name}\n<size=12>{sub}</size>" : name,
                    () =>
                    {
                        // Opening a tab always starts on the primary weapon row.
                        Select(index);
                        _page = Page.Primary;
                        Refresh();
                    },
                    primary: i == _index);
                tab.GetComponentInChildren<Text>(true).fontSize = 17;
                // Locked tabs are drawn but cannot be clicked.
                tab.interactable = !locked;
            }
        }

        // ----- equipment rows -----

        private void BuildRows()
        {
            // Each Row lowers y by 44, so the first three rows sit at -160, -204 and -248.
            float y = -160f;
            WeaponData primary = Weapon(_edit.primary);
            WeaponData secondary = Weapon(_edit.secondary);
            Row("PRIMÄRWAFFE", primary != null ? primary.displayName + WeaponLock(_edit.primary) : "—", Page.Primary, ref y);
            // Shows the attachments in the kit over the number of slots that have anything for
            // this weapon, for example "2 / 5".
            Row("AUFSÄTZE", $"{Attachments.Count(_edit.primaryKit)} / {Slots(primary).Count}", Page.PrimaryKit, ref y);
            Row("SEKUNDÄRWAFFE", secondary != null
                ? $"{secondary.displayName}  ·  {Attachments.Count(_edit.secondaryKit)} / {Slots(secondary).Count}" : "—", Page.SecondaryKit, ref y);
            // Page.Perk0 + i relies on the perk pages being consecutive in Page.
            for (int i = 0; i < Perks.SlotCount; i++)
            {
                PerkData perk = Perks.GetIn(_edit.perks, i);
                string value = perk == null ? "—"
                    : perk.Level > Progression.Level ? perk.Name + Locked($"AB LEVEL {perk.Level}") : perk.Name;
                Row("PERK " + (i + 1), value, Page.Perk0 + i, ref y);
            }
            Row("LETAL", EquipmentName(_edit.lethal), Page.Lethal, ref y);
            Row("TAKTISCH", EquipmentName(_edit.tactical), Page.Tactical, ref y);
            Row("FELDAUSRÜSTUNG", FieldGadgets.Name(_edit.gadget)
                + (Progression.Level < FieldGadgets.Level(_edit.gadget) ? Locked($"AB LEVEL {FieldGadgets.Level(_edit.gadget)}") : ""), Page.Gadget, ref y);
        }

        /// <summary>A row button: muted category on the left, current value after it.</summary>
        private void Row(string category, string value, Page page, ref float y)
        {
            Vector2 topLeft = new Vector2(0f, 1f);
            bool selected = _page == page;
            // Centred at x 250 with width 452, the row spans x 24 to 476, matching the 24-unit
            // margin of the other texts.
            Button row = UiFactory.Button("Row_" + category, _rows, topLeft, new Vector2(250f, y), new Vector2(RowWidth, 40f), value, () =>
            {
                _page = page;
                // Switching rows resets _slot to the first usable slot of that page's weapon;
                // pages that are not kit pages use the primary.
                _slot = FirstSlot(page == Page.SecondaryKit ? _edit.secondary : _edit.primary);
                Refresh();
            });
            Text label = row.GetComponentInChildren<Text>(true);
            // The value starts 170 units in, leaving the space from 18 to 168 for the category
            // text.
            LeftAlign(label, 170f, RowWidth);
            label.fontSize = 19;
            label.color = selected ? UiFactory.Accent : UiFactory.TextColor;

            Text cat = UiFactory.Text("Category", row.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(18f, 0f), new Vector2(150f, 40f), 14, TextAnchor.MiddleLeft, FontStyle.Bold, false);
            cat.text = category;
            cat.color = UiFactory.Muted;
            // Placed before the value so the row reads "PRIMÄRWAFFE  AR-15".
            cat.transform.SetAsFirstSibling();
            if (selected)
            {
                UiFactory.Image("Edge", row.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(5f, 40f), UiFactory.Accent);
            }
            // 40-unit rows on a 44-unit step leave a 4-unit gap.
            y -= 44f;
        }

        // ----- choices -----

        private void BuildOptions()
        {
            // The choice list starts below the choices title at -256.
            float y = -310f;
            switch (_page)
            {
                case Page.Primary:
                    _optionsTitle.text = "PRIMÄRWAFFE WÄHLEN";
                    if (_catalog == null) break;
                    // Listed in the order they unlock.
                    int[] ids = _catalog.PrimaryIds();
                    Array.Sort(ids, (x, z) => Progression.WeaponLevel(x) != Progression.WeaponLevel(z)
                        ? Progression.WeaponLevel(x).CompareTo(Progression.WeaponLevel(z)) : x.CompareTo(z));
                    foreach (int id in ids)
                    {
                        int weaponId = id;
                        WeaponData data = _catalog.Get(id);
                        bool unlocked = Progression.IsWeaponUnlocked(id);
                        // The weapon tier is only appended for unlocked weapons.
                        string detail = ClassLoadouts.ClassName(data.weaponClass)
                            + (unlocked ? $"  ·  Waffenstufe {WeaponProgress.Level(id)}" : "");
                        // Passing a lock text makes Option show the weapon as not clickable.
                        Option(data.displayName, detail, Icons.Weapon(data), _edit.primary == id,
                            unlocked ? null : $"AB LEVEL {Progression.WeaponLevel(id)}", () => SetPrimary(weaponId), ref y);
                    }
                    break;

                case Page.PrimaryKit:
                case Page.SecondaryKit:
                    BuildKit(_page == Page.SecondaryKit, ref y);
                    break;

                case Page.Perk0:
                case Page.Perk1:
                case Page.Perk2:
                    // Perk1 gives slot 1, shown as "PERK 2 WÄHLEN".
                    int slot = _page - Page.Perk0;
                    _optionsTitle.text = $"PERK {slot + 1} WÄHLEN";
                    foreach (PerkData perk in Perks.ForSlot(slot))
                    {
                        int perkId = perk.Id;
                        Option(perk.Name, perk.Description, null, Perks.GetId(_edit.perks, slot) == perk.Id,
                            perk.Level > Progression.Level ? $"AB LEVEL {perk.Level}" : null,
                            () => Change(() => _edit.perks = Perks.Sanitize(Perks.With(_edit.perks, slot, perkId))), ref y);
                    }
                    break;

                case Page.Lethal:
                    _optionsTitle.text = "LETALE AUSRÜSTUNG WÄHLEN";
                    foreach (EquipmentType type in EquipmentCatalog.Lethals)
                    {
                        EquipmentType t = type;
                        EquipmentOption(t, _edit.lethal == t, () => Change(() => _edit.lethal = t), ref y);
                    }
                    break;

                case Page.Tactical:
                    _optionsTitle.text = "TAKTISCHE AUSRÜSTUNG WÄHLEN";
                    // Tactical choices are every EquipmentType that the catalog allows in the
                    // tactical slot, in enum order.
                    foreach (EquipmentType type in (EquipmentType[])Enum.GetValues(typeof(EquipmentType)))
                    {
                        if (!EquipmentCatalog.IsAllowed(type, EquipmentSlot.Tactical)) continue;
                        EquipmentType t = type;
                        EquipmentOption(t, _edit.tactical == t, () => Change(() => _edit.tactical = t), ref y);
                    }
                    break;

                case Page.Gadget:
                    _optionsTitle.text = "FELDAUSRÜSTUNG WÄHLEN";
                    // Real gadgets first, "none" at the end of the list.
                    foreach (FieldGadget gadget in (FieldGadget[])Enum.GetValues(typeof(FieldGadget)))
                    {
                        if (gadget != FieldGadget.None) GadgetOption(gadget, ref y);
                    }
                    GadgetOption(FieldGadget.None, ref y);
                    break;
            }
        }

        /// <summary>
        /// Draws the slot grid first, then the list of attachments for the selected slot below it.
        /// </summary>
        private void BuildKit(bool secondary, ref float y)
        {
            int weaponId = secondary ? _edit.secondary : _edit.primary;
            WeaponData weapon = Weapon(weaponId);
            _optionsTitle.text = "AUFSÄTZE  ·  " + (weapon != null ? weapon.displayName.ToUpperInvariant() : "—");
            if (weapon == null) return;
            ulong kit = secondary ? _edit.secondaryKit : _edit.primaryKit;
            // Attachment locks are checked against this weapon tier, not the player's level.
            int level = WeaponProgress.Level(weaponId);
            Vector2 topLeft = new Vector2(0f, 1f);

            // Slot grid: four 196-wide buttons a row, only slots with anything that fits.
            int n = 0;
            foreach (AttachmentSlot s in Slots(weapon))
            {
                AttachmentData current = Attachments.GetIn(kit, s);
                string value = current == null ? "—" : current.Level > level ? current.Name + Locked("GESPERRT") : current.Name;
                // Four columns on a 204 step: n = 5 is column 1, row 1, so x = 118 + 204 = 322 and
                // y is 56 lower than the first row.
                Vector2 pos = new Vector2(118f + (n % 4) * 204f, y - (n / 4) * 56f);
                Button b = UiFactory.Button("Slot_" + s, _options, topLeft, pos, new Vector2(196f, 50f),
                    $"<size=13><color=#{UiFactory.Muted.ToHex()}>{Attachments.SlotName(s)}</color></size>\n{value}", () =>
                    {
                        _slot = s;
                        Refresh();
                    });
                Text label = b.GetComponentInChildren<Text>(true);
                label.fontSize = 16;
                label.fontStyle = FontStyle.Normal;
                if (s == _slot)
                {
                    UiFactory.Image("Edge", b.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(196f, 4f), UiFactory.Accent);
                }
                n++;
            }
            // Rounds the row count up: five slots take (5 + 3) / 4 = 2 rows, so y drops by 2 * 56
            // + 10 = 122; with no slots it drops by 10.
            y -= ((n + 3) / 4) * 56f + 10f;

            // Id 0 means no attachment, which selects the "KEIN AUFSATZ" entry.
            int selected = Attachments.GetId(kit, _slot);
            // Copied so each click sets the slot this list was built for, not whatever _slot holds
            // when the click comes.
            AttachmentSlot slot = _slot;
            Option("KEIN AUFSATZ", "", null, selected == 0, null, () => SetAttachment(secondary, slot, 0), ref y);
            foreach (AttachmentData a in Attachments.For(weapon.weaponClass, _slot))
            {
                int id = a.Id;
                // Attachments above the weapon tier are listed but locked, with the tier they
                // need.
                Option(a.Name, Attachments.Describe(a), null, selected == a.Id,
                    a.Level > level ? $"AB WAFFENSTUFE {a.Level}" : null, () => SetAttachment(secondary, slot, id), ref y);
            }
        }

        private void EquipmentOption(EquipmentType type, bool selected, UnityAction onClick, ref float y)
        {
            EquipmentInfo info = EquipmentCatalog.Get(type);
            Option(info.Name, $"Anzahl {info.Count}", Icons.Equipment(type), selected,
                Progression.IsEquipmentUnlocked(type) ? null : $"AB LEVEL {Progression.EquipmentLevel(type)}", onClick, ref y);
        }

        private void GadgetOption(FieldGadget gadget, ref float y)
        {
            // A cooldown of 45 shows as "Abklingzeit 45 s"; gadgets without a cooldown get no
            // detail.
            float cooldown = FieldGadgets.Cooldown(gadget);
            Option(FieldGadgets.Name(gadget), cooldown > 0f ? $"Abklingzeit {cooldown:0} s" : "", null, _edit.gadget == gadget,
                Progression.Level < FieldGadgets.Level(gadget) ? $"AB LEVEL {FieldGadgets.Level(gadget)}" : null,
                () => Change(() => _edit.gadget = gadget), ref y);
        }

        /// <summary>
        /// One choice: the name on the button, its details beside it; a locked choice cannot be
        /// clicked and names its unlock level.
        /// </summary>
        private void Option(string name, string detail, Sprite icon, bool selected, string lockText, UnityAction onClick, ref float y)
        {
            Vector2 topLeft = new Vector2(0f, 1f);
            // Centred at 20 + 405 = 425 with width 810, the button spans x 20 to 830.
            Button b = UiFactory.Button("Option_" + name, _options, topLeft, new Vector2(20f + OptionWidth * 0.5f, y), new Vector2(OptionWidth, 40f), name, onClick);
            // Any lock text makes the option non-clickable.
            b.interactable = lockText == null;
            float left = 18f;
            if (icon != null)
            {
                Icons.Create("Icon", b.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(12f, 0f), new Vector2(64f, 32f), icon);
                // A 64-wide icon placed at 12 pushes the label start to 88.
                left = 88f;
            }
            Text label = b.GetComponentInChildren<Text>(true);
            // The name keeps to the left 330 units of the button; the details are drawn from x 350
            // onward.
            LeftAlign(label, left, 330f);
            label.fontSize = 19;
            // Locked takes precedence over selected: a locked choice is muted even when it is the
            // current one.
            label.color = lockText != null ? UiFactory.Muted : selected ? UiFactory.Accent : UiFactory.TextColor;
            if (selected)
            {
                UiFactory.Image("Edge", b.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(5f, 40f), UiFactory.Accent);
            }

            // Details sit beside the button, not in it, so the button's label stays the plain name.
            Text info = UiFactory.Text("Detail", _options, topLeft, new Vector2(0f, 0.5f), new Vector2(350f, y), new Vector2(OptionWidth - 340f, 40f), 14, TextAnchor.MiddleLeft, FontStyle.Normal, false);
            info.horizontalOverflow = HorizontalWrapMode.Wrap;
            info.text = lockText != null ? $"<color=#{LockColor.ToHex()}>{lockText}</color>   {detail}" : detail;
            info.color = UiFactory.Muted;
            y -= 44f;
        }

        // ----- edits -----

        private void Change(Action edit)
        {
            // The edit runs before Refresh so the rebuilt lists already show the new value.
            edit();
            _dirty = true;
            _status.text = $"<color=#{UiFactory.Accent.ToHex()}>Nicht gespeicherte Änderungen.</color>";
            Refresh();
        }

        private void SetPrimary(int id)
        {
            Change(() =>
            {
                _edit.primary = id;
                // The kit carries over only where it fits the new weapon and its level allows it.
                _edit.primaryKit = Attachments.Sanitize(Weapon(id), _edit.primaryKit, WeaponProgress.Level(id));
            });
        }

        private void SetAttachment(bool secondary, AttachmentSlot slot, int id)
        {
            Change(() =>
            {
                // The kit of the chosen weapon gets the attachment id for this slot; id 0 is "no
                // attachment".
                if (secondary) _edit.secondaryKit = Attachments.With(_edit.secondaryKit, slot, id);
                else _edit.primaryKit = Attachments.With(_edit.primaryKit, slot, id);
            });
        }

        private void Rename()
        {
            // A null field counts as empty; after trimming, names shorter than 2 characters are
            // refused.
            string name = (_nameField.text ?? "").Trim();
            if (name.Length < 2)
            {
                UiSounds.Error();
                _status.text = $"<color=#{LockColor.ToHex()}>Der Name braucht mindestens 2 Zeichen.</color>";
                return;
            }
            // Writes the stored class at once, unlike every other edit in this panel.
            ClassLoadouts.Rename(_index, name);
            // Rename stores the saved class; unsaved edits keep going with the new name.
            _edit.name = ClassLoadouts.Get(_index).name;
            _nameField.text = _edit.name;
            _status.text = $"Umbenannt in {_edit.name}." + (_dirty ? $"  <color=#{UiFactory.Accent.ToHex()}>Weitere Änderungen nicht gespeichert.</color>" : "");
            Refresh();
        }

        private void Save()
        {
            // Cleared first; OnClassesChanged only replaces the clone with the stored class while
            // _dirty is false.
            _dirty = false;
            // A clone is stored, so further edits to _edit do not reach the saved object.
            ClassLoadouts.Save(_index, _edit.Clone());
            _status.text = $"{_edit.name} gespeichert.";
        }

        private void SetActive()
        {
            // Only changes which slot is active; unsaved edits stay unsaved, and the status says
            // so.
            ClassLoadouts.Active = _index;
            _status.text = $"{_edit.name} ist jetzt die aktive Klasse." + (_dirty ? $"  <color=#{UiFactory.Accent.ToHex()}>Änderungen noch nicht gespeichert.</color>" : "");
        }

        // ----- helpers -----

        private WeaponData Weapon(int id) => _catalog != null ? _catalog.Get(id) : null;

        /// <summary>The attachment slots with anything that fits the weapon, in slot order.</summary>
        private static List<AttachmentSlot> Slots(WeaponData weapon)
        {
            // A null weapon stops the loop at once and gives an empty list.
            var slots = new List<AttachmentSlot>();
            for (int i = 0; weapon != null && i < Attachments.SlotCount; i++)
                if (Attachments.For(weapon.weaponClass, (AttachmentSlot)i).Count > 0) slots.Add((AttachmentSlot)i);
            return slots;
        }

        private AttachmentSlot FirstSlot(int weaponId)
        {
            List<AttachmentSlot> slots = Slots(Weapon(weaponId));
            // With no usable slot the page falls back to Optic.
            return slots.Count > 0 ? slots[0] : AttachmentSlot.Optic;
        }

        private static string WeaponLock(int id) =>
            Progression.IsWeaponUnlocked(id) ? "" : Locked($"AB LEVEL {Progression.WeaponLevel(id)}");

        private static string EquipmentName(EquipmentType type) =>
            EquipmentCatalog.Get(type).Name
            + (Progression.IsEquipmentUnlocked(type) ? "" : Locked($"AB LEVEL {Progression.EquipmentLevel(type)}"));

        /// <summary>
        /// Appends a lock hint as smaller lock-coloured text after two spaces.
        /// </summary>
        private static string Locked(string text) => $"  <size=14><color=#{LockColor.ToHex()}>{text}</color></size>";

        /// <summary>
        /// Text beside the weapon preview: name, weapon class, tier or lock state, and the
        /// attachment count; empty when there is no weapon.
        /// </summary>
        private static string WeaponInfo(int id, WeaponData weapon, ulong kit)
        {
            if (weapon == null) return "";
            string muted = UiFactory.Muted.ToHex();
            string state = Progression.IsWeaponUnlocked(id)
                ? $"WAFFENSTUFE {WeaponProgress.Level(id)} / {WeaponProgress.MaxLevel}"
                : $"<color=#{LockColor.ToHex()}>GESPERRT · AB LEVEL {Progression.WeaponLevel(id)}</color>";
            return $"<size=28><b>{weapon.displayName}</b></size>\n"
                + $"<color=#{muted}>{ClassLoadouts.ClassName(weapon.weaponClass)}</color>\n"
                + state + "\n"
                + $"<color=#{muted}>AUFSÄTZE {Attachments.Count(kit)} / {Slots(weapon).Count}</color>";
        }

        /// <summary>
        /// Moves a button label, which UiFactory centres over the whole button, to start
        /// <paramref name="left"/> units in, <paramref name="width"/> wide.
        /// </summary>
        private static void LeftAlign(Text label, float left, float width)
        {
            // Anchors and pivots the label at the left middle of the button; with width - left -
            // 12 a 12-unit right margin remains, so a row label is 452 - 170 - 12 = 270 wide.
            RectTransform rt = label.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(left, 0f);
            rt.sizeDelta = new Vector2(width - left - 12f, rt.sizeDelta.y);
            label.alignment = TextAnchor.MiddleLeft;
        }

        /// <summary>
        /// A muted caption; its Text object is named after its own text.
        /// </summary>
        private static void Label(Transform parent, string text, Vector2 pos)
        {
            Text t = UiFactory.Text(text, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), pos, new Vector2(RowWidth, 22f), 14, TextAnchor.UpperLeft, FontStyle.Bold);
            t.text = text;
            t.color = UiFactory.Muted;
        }
    }
}
