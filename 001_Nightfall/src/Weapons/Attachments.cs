/*
 * Holds the attachment definitions and a 64-bit kit word that stores one attachment id per slot, 8
 * slots of 8 bits each, with 0 meaning an empty slot. Get turns an id back into its definition
 * through a dictionary that is built from All on first use. GetId, With and Count read and write
 * single bytes of the word, and Sanitize rebuilds a word that keeps only valid entries. Apply goes
 * through the slots in order and multiplies each attachment's modifiers into a WeaponStats value.
 * Describe and SlotName build the display text.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Nightfall.Weapons
{
    /// <summary>One stat modifier of an attachment. Factor is applied multiplicative
    /// where it makes sense (1.03 = +3 %), for aim-zoom it says how much scope-like
    /// magnification the attachment gives.</summary>
    public struct AttachmentMod
    {
        /// <summary>
        /// Picks the WeaponStats fields that the private Apply scales by Factor. Stats not handled
        /// by its switch leave the stats unchanged.
        /// </summary>
        public AttachmentStat Stat;
        public float Factor;

        public AttachmentMod(AttachmentStat stat, float factor)
        {
            Stat = stat;
            Factor = factor;
        }
    }

    /// <summary>Static definition of one attachment. Id is the byte stored in the
    /// kit word, never renumber. Classes == null means fits everything.</summary>
    public class AttachmentData
    {
        /// <summary>
        /// Kept within one byte so it fits a kit slot. Id 0 can't be used, because Get returns null
        /// for ids up to 0 and an empty slot reads as 0.
        /// </summary>
        public byte Id;
        public string Name;
        public AttachmentSlot Slot;
        public AttachmentLook Look;
        /// <summary>
        /// Unlock level. Sanitize keeps the attachment only when Level &lt;= weaponLevel, and For
        /// sorts by it in ascending order.
        /// </summary>
        public int Level;
        /// <summary>
        /// Used for every entry in All that sets no Color of its own.
        /// </summary>
        public Color Color = new Color(4f, 0.25f, 0.12f, 1f);
        /// <summary>
        /// Null means the attachment fits every weapon class. A non-null array restricts it to the
        /// listed classes.
        /// </summary>
        public WeaponClass[] Classes;
        public AttachmentMod[] Mods;
        /// <summary>Real magnification of the optic's lens. 0 = optic without own
        /// magnification; the description then shows the zoom factor.</summary>
        public float LensZoom;
        /// <summary>
        /// True exactly when Classes restricts the attachment. For uses it to collect the general
        /// attachments before the class-bound ones.
        /// </summary>
        public bool Special { get { return Classes != null; } }

        public bool Fits(WeaponClass weaponClass)
        {
            // An unrestricted attachment fits at once. Otherwise the array is scanned in a line,
            // so a non-null empty array fits no class.
            if (Classes == null) return true;
            foreach (WeaponClass c in Classes)
                if (c == weaponClass) return true;
            return false;
        }
    }

    /// <summary>Registry of all attachments. A kit word holds one attachment id
    /// per slot, 8 bits each.</summary>
    public static class Attachments
    {
        /// <summary>
        /// Eight slots of 8 bits each fill the 64 bits of the ulong kit word exactly. Count and
        /// Sanitize loop over slot indices 0 to 7.
        /// </summary>
        public const int SlotCount = 8;

        /// <summary>Kit word without attachments.</summary>
        public const ulong Empty = 0UL;

        /// <summary>
        /// Shorthand that keeps the All table compact.
        /// </summary>
        private static AttachmentMod M(AttachmentStat s, float f)
        {
            return new AttachmentMod(s, f);
        }

        /// <summary>Lookup by Id, null if unknown (old savegames, empty slot).</summary>
        public static AttachmentData Get(int id)
        {
            // Returns before the map is touched, so an empty slot (id 0) always yields null.
            if (id <= 0) return null;
            // The map is built from All on the first lookup. If two entries share an Id, the later
            // one replaces the earlier.
            if (_byId == null)
            {
                _byId = new Dictionary<byte, AttachmentData>();
                foreach (AttachmentData d in All) _byId[d.Id] = d;
            }
            AttachmentData a;
            // The cast keeps only the low byte, so an id of 257 looks up Id 1. Ids not present in
            // All return null.
            return _byId.TryGetValue((byte)id, out a) ? a : null;
        }

        /// <summary>
        /// Lazily filled cache of All keyed by Id. Get is the only method that fills it.
        /// </summary>
        private static Dictionary<byte, AttachmentData> _byId;

        /// <summary>All attachments of one slot that fit the weapon class, sorted by level.</summary>
        public static List<AttachmentData> For(WeaponClass weaponClass, AttachmentSlot slot)
        {
            // Two passes add the general attachments first and the class-restricted ones second.
            // Both passes require a matching slot and a class that fits.
            List<AttachmentData> a = new List<AttachmentData>();
            foreach (AttachmentData d in All)
                if (d.Slot == slot && d.Fits(weaponClass) && !d.Special) a.Add(d);
            foreach (AttachmentData d in All)
                if (d.Slot == slot && d.Fits(weaponClass) && d.Special) a.Add(d);
            // Sorts by unlock level in ascending order. For a SniperRifle's optic slot this gives
            // Ids 1, 2, 3, 4 (levels 2, 5, 9, 12). An AssaultRifle gets only 1, 2, 3, because Long
            // excludes it.
            a.Sort((x, y) => x.Level.CompareTo(y.Level));
            return a;
        }

        // ----- word handling -----

        public static int GetId(ulong kit, AttachmentSlot slot)
        {
            // The slot's enum value times 8 is the bit offset. A slot value of 2 shifts by 16 and
            // masks bits 16 to 23.
            return (int)((kit >> ((int)slot * 8)) & 0xFF);
        }

        public static AttachmentData GetIn(ulong kit, AttachmentSlot slot)
        {
            return Get(GetId(kit, slot));
        }

        /// <summary>
        /// Returns a new word with one slot replaced and every other byte kept.
        /// </summary>
        public static ulong With(ulong kit, AttachmentSlot slot, int id)
        {
            int shift = (int)slot * 8;
            // The inverted mask clears the slot's byte before the new id is ORed in. The id is
            // masked to 8 bits first, so it can't spill into the next slot. Example: slot value 1
            // with id 40 (0x28) puts 0x2800 into bits 8 to 15. An id of 0 empties the slot.
            return (kit & ~(0xFFUL << shift)) | (((ulong)(id & 0xFF)) << shift);
        }

        /// <summary>
        /// Counts the non-zero bytes of the word, so it also counts ids that Get would not
        /// recognise.
        /// </summary>
        public static int Count(ulong kit)
        {
            int n = 0;
            for (int i = 0; i < SlotCount; i++)
                if (GetId(kit, (AttachmentSlot)i) != 0) n++;
            return n;
        }

        /// <summary>Word sanitisation: in each slot only such an attachment may remain
        /// that belongs to that slot, fits the weapon class and is unlocked at the
        /// given weapon level.</summary>
        public static ulong Sanitize(WeaponData weapon, ulong kit, int weaponLevel = int.MaxValue)
        {
            // A missing weapon yields a word with no attachments.
            if (weapon == null) return Empty;
            // The result is built from an empty word rather than by clearing entries in kit. Any
            // byte that fails the test below is therefore dropped, and unknown ids vanish too,
            // since GetIn returns null for them. The default weaponLevel of int.MaxValue turns off
            // the level check.
            ulong result = Empty;
            for (int i = 0; i < SlotCount; i++)
            {
                AttachmentSlot slot = (AttachmentSlot)i;
                AttachmentData a = GetIn(kit, slot);
                // The Slot check drops ids that sit in the wrong byte. For example, Id 40
                // (magazine) stored in the optic slot is removed even though it is a known
                // attachment.
                if (a != null && a.Slot == slot && a.Fits(weapon.weaponClass) && a.Level <= weaponLevel)
                    result = With(result, slot, a.Id);
            }
            return result;
        }

        // ----- stat fold -----

        /// <summary>Applies the modifiers of all attachments in the kit to the stats.</summary>
        public static WeaponStats Apply(WeaponStats s, ulong kit)
        {
            // Slots are processed in order 0 to 7, and each modifier receives the stats produced
            // by the one before it. The effects therefore compound. The Kompensator's
            // RecoilVertical factor of 0.82 with the Vertikalgriff's 0.86 leaves about 0.705 of
            // the base vertical recoil.
            for (int i = 0; i < SlotCount; i++)
            {
                AttachmentData a = GetIn(kit, (AttachmentSlot)i);
                if (a != null && a.Mods != null)
                    foreach (AttachmentMod m in a.Mods) s = Apply(s, m);
            }
            return s;
        }

        /// <summary>
        /// Applies the modifiers of one attachment with no kit word involved. Null, or an
        /// attachment without Mods, returns the stats unchanged.
        /// </summary>
        public static WeaponStats Apply(WeaponStats s, AttachmentData a)
        {
            if (a != null && a.Mods != null)
                foreach (AttachmentMod m in a.Mods) s = Apply(s, m);
            return s;
        }

        /// <summary>
        /// Scales the stat fields for one modifier. Several cases also move a secondary field at
        /// half strength: Lerp(1, f, 0.5) equals (1 + f) / 2, so a factor of 0.82 becomes 0.91.
        /// </summary>
        private static WeaponStats Apply(WeaponStats s, AttachmentMod m)
        {
            float f = m.Factor;
            switch (m.Stat)
            {
                // Scales the full damage and the minimum damage together, so the ratio between
                // them stays the same.
                case AttachmentStat.Damage:
                    s.damage *= f;
                    s.minDamage *= f;
                    break;
                // Scales both falloff distances, so the falloff band keeps its shape while moving
                // further out or closer in.
                case AttachmentStat.Range:
                    s.falloffStart *= f;
                    s.falloffEnd *= f;
                    break;
                // View kick follows at half strength. A Kompensator at 0.82 gives the vertical
                // recoil 0.82 and the view kick 0.91.
                case AttachmentStat.RecoilVertical:
                    s.recoilVertical *= f;
                    s.viewKick *= Mathf.Lerp(1f, f, 0.5f);
                    break;
                case AttachmentStat.RecoilHorizontal:
                    s.recoilHorizontal *= f;
                    break;
                case AttachmentStat.AdsTime:
                    s.adsTime *= f;
                    break;
                // Movement spread changes at half the hip-spread effect. For the red laser at
                // 0.82, moveSpread becomes 0.91.
                case AttachmentStat.HipSpread:
                    s.hipSpread *= f;
                    s.moveSpread *= Mathf.Lerp(1f, f, 0.5f);
                    break;
                // Moving while aiming and moving from the hip are scaled alike.
                case AttachmentStat.MoveSpeed:
                    s.moveSpeedMultiplier *= f;
                    s.adsMoveSpeedMultiplier *= f;
                    break;
                // The magazine is rounded to an integer and floored at 1, and the reserve changes
                // at half strength and is floored at 0. With 30/120 and a factor of 1.5 this gives
                // 45/150. The drum's factor of 2 gives 60/180.
                case AttachmentStat.Magazine:
                    s.magazineSize = Mathf.Max(1, Mathf.RoundToInt(s.magazineSize * f));
                    s.reserveAmmo = Mathf.Max(0, Mathf.RoundToInt(s.reserveAmmo * Mathf.Lerp(1f, f, 0.5f)));
                    break;
                // Scales the normal reload and the empty reload together.
                case AttachmentStat.Reload:
                    s.reloadTime *= f;
                    s.emptyReloadTime *= f;
                    break;
                case AttachmentStat.SprintToFire:
                    s.sprintToFireTime *= f;
                    break;
                case AttachmentStat.PelletSpread:
                    s.pelletSpread *= f;
                    break;
                // Narrows the aiming field of view by dividing by the factor. Factors below 1
                // count as 1, so zoom never widens the view, and the result never drops below 10.
                // Example: 60 with 1.25 gives 48, and with 1.3 gives about 46.15.
                case AttachmentStat.Zoom:
                    s.adsFov = Mathf.Max(10f, s.adsFov / Mathf.Max(1f, f));
                    break;
            }
            return s;
        }

        // ----- description -----

        private static string StatName(AttachmentStat s)
        {
            // Display labels for Describe. Any stat without a case falls back to its enum name.
            switch (s)
            {
                case AttachmentStat.Damage: return "Schaden";
                case AttachmentStat.Range: return "Reichweite";
                case AttachmentStat.RecoilVertical: return "Rückstoß vertikal";
                case AttachmentStat.RecoilHorizontal: return "Rückstoß seitlich";
                case AttachmentStat.AdsTime: return "Zielzeit";
                case AttachmentStat.HipSpread: return "Hüftfeuer-Streuung";
                case AttachmentStat.MoveSpeed: return "Bewegung";
                case AttachmentStat.Magazine: return "Magazin";
                case AttachmentStat.Reload: return "Nachladezeit";
                case AttachmentStat.SprintToFire: return "Sprint bis Schuss";
                case AttachmentStat.PelletSpread: return "Schrot-Streuung";
                case AttachmentStat.Zoom: return "Vergrößerung";
            }
            return s.ToString();
        }

        /// <summary>Whether a lower factor is better.</summary>
        private static bool LowerIsBetter(AttachmentStat s)
        {
            // Stats not listed here (Damage, Range, MoveSpeed, Magazine, Zoom) count as better
            // when the factor is above 1. Zoom never reaches this check, because Describe handles
            // it separately.
            return s == AttachmentStat.RecoilVertical || s == AttachmentStat.RecoilHorizontal
                || s == AttachmentStat.AdsTime || s == AttachmentStat.HipSpread
                || s == AttachmentStat.Reload || s == AttachmentStat.SprintToFire
                || s == AttachmentStat.PelletSpread;
        }

        /// <summary>Rich text description of the changes (green plus, red minus, percent).</summary>
        public static string Describe(AttachmentData a)
        {
            // A missing attachment or missing Mods yields an empty string.
            if (a == null || a.Mods == null) return "";
            System.Text.StringBuilder good = new System.Text.StringBuilder();
            System.Text.StringBuilder bad = new System.Text.StringBuilder();
            foreach (AttachmentMod m in a.Mods)
            {
                // Zoom is always listed as a benefit, in "x" form. The lens magnification is shown
                // when LensZoom is set, otherwise the factor: Prisma 3x shows 3x, NF-Reflex shows
                // 1.1x.
                if (m.Stat == AttachmentStat.Zoom)
                {
                    good.Append(string.Format("<color=#8FE39A>+ {0:0.#}x {1}</color>   ",
                        a.LensZoom > 0f ? a.LensZoom : m.Factor, StatName(m.Stat)));
                    continue;
                }
                // The deviation from 1 as a rounded percentage. A factor of 0.82 gives 18 and 1.03
                // gives 3.
                int pct = Mathf.RoundToInt(Mathf.Abs(m.Factor - 1f) * 100f);
                // A factor of exactly 1 is not "better" in either direction, so it lands in the
                // red list as 0%.
                bool better = LowerIsBetter(m.Stat) ? m.Factor < 1f : m.Factor > 1f;
                if (better)
                    good.Append(string.Format("<color=#8FE39A>+ {0} {1}%</color>   ", StatName(m.Stat), pct));
                else
                    bad.Append(string.Format("<color=#FF8A70>− {0} {1}%</color>   ", StatName(m.Stat), pct));
            }
            // All benefits come before all drawbacks. Each entry ends with three spaces, so the
            // final trim removes the trailing gap. The Kompensator reads "+ Rückstoß vertikal 18%"
            // followed by "− Rückstoß seitlich 10%".
            return (good.ToString() + bad).TrimEnd();
        }

        /// <summary>
        /// Upper-case slot labels. Any slot without a case falls back to its enum name in upper
        /// case, using the invariant culture.
        /// </summary>
        public static string SlotName(AttachmentSlot slot)
        {
            switch (slot)
            {
                case AttachmentSlot.Optic: return "VISIER";
                case AttachmentSlot.Muzzle: return "MÜNDUNG";
                case AttachmentSlot.Underbarrel: return "UNTERLAUF";
                case AttachmentSlot.Laser: return "LASER";
                case AttachmentSlot.Magazine: return "MAGAZIN";
                case AttachmentSlot.Stock: return "SCHAFT";
                case AttachmentSlot.Barrel: return "LAUF";
                case AttachmentSlot.RearGrip: return "GRIFF";
            }
            return slot.ToString().ToUpperInvariant();
        }

        // shorthand class arrays for special attachments
        private static readonly WeaponClass[] Long = { WeaponClass.MarksmanRifle, WeaponClass.SniperRifle };
        /// <summary>
        /// Also includes the machine gun, so the Bipod and the heavy barrel reach one more class
        /// than the Long array does.
        /// </summary>
        private static readonly WeaponClass[] Heavy = { WeaponClass.LightMachineGun, WeaponClass.MarksmanRifle, WeaponClass.SniperRifle };
        private static readonly WeaponClass[] Shotguns = { WeaponClass.Shotgun };
        private static readonly WeaponClass[] Pistols = { WeaponClass.Pistol };
        private static readonly WeaponClass[] Smgs = { WeaponClass.SubmachineGun };
        /// <summary>
        /// Only these classes can equip the drum magazine (Id 42).
        /// </summary>
        private static readonly WeaponClass[] DrumUsers =
        {
            WeaponClass.AssaultRifle, WeaponClass.SubmachineGun, WeaponClass.LightMachineGun
        };
        /// <summary>
        /// Every listed class except Pistol. The grips and stocks restricted to it stay off
        /// pistols.
        /// </summary>
        private static readonly WeaponClass[] Shouldered =
        {
            WeaponClass.AssaultRifle, WeaponClass.SubmachineGun, WeaponClass.LightMachineGun,
            WeaponClass.MarksmanRifle, WeaponClass.SniperRifle, WeaponClass.Shotgun
        };

        /// <summary>Real attachment list, Id fixed and never to renumber.</summary>
        public static readonly AttachmentData[] All =
        {
            // ---------------- Optic ----------------
            new AttachmentData
            {
                // Ids are grouped by slot in blocks of ten, and all stay between 1 and 255 so they
                // fit a kit byte. The entries set Classes only on restricted items, so every other
                // entry fits all weapon classes.
                Id = 1, Name = "NF-Reflex", Slot = AttachmentSlot.Optic, Look = AttachmentLook.RedDot,
                Level = 2, Color = new Color(6f, 0.3f, 0.2f),
                Mods = new[] { M(AttachmentStat.Zoom, 1.1f), M(AttachmentStat.AdsTime, 1.03f) }
            },
            new AttachmentData
            {
                Id = 2, Name = "Holo-7", Slot = AttachmentSlot.Optic, Look = AttachmentLook.Holo,
                Level = 5, Color = new Color(5f, 0.6f, 0.2f),
                Mods = new[] { M(AttachmentStat.Zoom, 1.15f), M(AttachmentStat.AdsTime, 1.05f) }
            },
            new AttachmentData
            {
                Id = 3, Name = "Prisma 3x", Slot = AttachmentSlot.Optic, Look = AttachmentLook.Prism,
                Level = 9, Color = new Color(0.4f, 4f, 1.2f), LensZoom = 3f,
                Mods = new[] { M(AttachmentStat.Zoom, 1.25f), M(AttachmentStat.AdsTime, 1.15f),
                               M(AttachmentStat.MoveSpeed, 0.98f) }
            },
            new AttachmentData
            {
                Id = 4, Name = "Weitblick 6x", Slot = AttachmentSlot.Optic, Look = AttachmentLook.Scope,
                Level = 12, Classes = Long, Color = new Color(5f, 0.2f, 0.15f), LensZoom = 6f,
                Mods = new[] { M(AttachmentStat.Zoom, 1.3f), M(AttachmentStat.AdsTime, 1.22f),
                               M(AttachmentStat.MoveSpeed, 0.97f) }
            },

            // ---------------- Mündung ----------------
            new AttachmentData
            {
                Id = 10, Name = "Schalldämpfer", Slot = AttachmentSlot.Muzzle, Look = AttachmentLook.Suppressor,
                Level = 3,
                Mods = new[] { M(AttachmentStat.RecoilVertical, 0.95f), M(AttachmentStat.Range, 0.88f),
                               M(AttachmentStat.AdsTime, 1.06f) }
            },
            new AttachmentData
            {
                Id = 11, Name = "Kompensator", Slot = AttachmentSlot.Muzzle, Look = AttachmentLook.Compensator,
                Level = 6,
                Mods = new[] { M(AttachmentStat.RecoilVertical, 0.82f), M(AttachmentStat.RecoilHorizontal, 1.1f) }
            },
            new AttachmentData
            {
                Id = 12, Name = "Mündungsbremse", Slot = AttachmentSlot.Muzzle, Look = AttachmentLook.Brake,
                Level = 10,
                Mods = new[] { M(AttachmentStat.RecoilHorizontal, 0.72f), M(AttachmentStat.AdsTime, 1.04f) }
            },
            new AttachmentData
            {
                Id = 13, Name = "Würgebohrung", Slot = AttachmentSlot.Muzzle, Look = AttachmentLook.Choke,
                Level = 4, Classes = Shotguns,
                Mods = new[] { M(AttachmentStat.PelletSpread, 0.65f), M(AttachmentStat.Range, 1.15f) }
            },

            // ---------------- Unterlauf ----------------
            new AttachmentData
            {
                Id = 20, Name = "Vertikalgriff", Slot = AttachmentSlot.Underbarrel, Look = AttachmentLook.VerticalGrip,
                Level = 4, Classes = Shouldered,
                Mods = new[] { M(AttachmentStat.RecoilVertical, 0.86f), M(AttachmentStat.AdsTime, 1.05f) }
            },
            new AttachmentData
            {
                Id = 21, Name = "Winkelgriff", Slot = AttachmentSlot.Underbarrel, Look = AttachmentLook.AngledGrip,
                Level = 8, Classes = Shouldered,
                Mods = new[] { M(AttachmentStat.AdsTime, 0.9f), M(AttachmentStat.RecoilHorizontal, 0.92f) }
            },
            new AttachmentData
            {
                Id = 22, Name = "Zweibein", Slot = AttachmentSlot.Underbarrel, Look = AttachmentLook.Bipod,
                Level = 7, Classes = Heavy,
                Mods = new[] { M(AttachmentStat.RecoilVertical, 0.8f), M(AttachmentStat.RecoilHorizontal, 0.85f),
                               M(AttachmentStat.MoveSpeed, 0.97f) }
            },

            // ---------------- Laser ----------------
            new AttachmentData
            {
                Id = 30, Name = "Ziellaser Rot", Slot = AttachmentSlot.Laser, Look = AttachmentLook.Laser,
                Level = 2, Color = new Color(4f, 0.25f, 0.12f),
                Mods = new[] { M(AttachmentStat.HipSpread, 0.82f) }
            },
            new AttachmentData
            {
                Id = 31, Name = "Taktiklaser Grün", Slot = AttachmentSlot.Laser, Look = AttachmentLook.Laser,
                Level = 7, Color = new Color(0.3f, 4f, 0.5f),
                Mods = new[] { M(AttachmentStat.HipSpread, 0.78f), M(AttachmentStat.SprintToFire, 0.85f) }
            },
            new AttachmentData
            {
                Id = 32, Name = "Präzisionslaser Blau", Slot = AttachmentSlot.Laser, Look = AttachmentLook.Laser,
                Level = 11, Color = new Color(0.3f, 0.9f, 5f),
                Mods = new[] { M(AttachmentStat.AdsTime, 0.92f), M(AttachmentStat.HipSpread, 0.9f) }
            },
            new AttachmentData
            {
                Id = 33, Name = "Kompaktlaser Violett", Slot = AttachmentSlot.Laser, Look = AttachmentLook.Laser,
                Level = 3, Classes = Pistols, Color = new Color(3f, 0.3f, 4.5f),
                Mods = new[] { M(AttachmentStat.HipSpread, 0.7f), M(AttachmentStat.SprintToFire, 0.9f) }
            },

            // ---------------- Magazin ----------------
            new AttachmentData
            {
                Id = 40, Name = "Erweitertes Magazin", Slot = AttachmentSlot.Magazine, Look = AttachmentLook.ExtendedMag,
                Level = 5,
                Mods = new[] { M(AttachmentStat.Magazine, 1.5f), M(AttachmentStat.Reload, 1.1f) }
            },
            new AttachmentData
            {
                Id = 41, Name = "Schnellmagazin", Slot = AttachmentSlot.Magazine, Look = AttachmentLook.FastMag,
                Level = 9,
                Mods = new[] { M(AttachmentStat.Reload, 0.78f) }
            },
            new AttachmentData
            {
                Id = 42, Name = "Trommelmagazin", Slot = AttachmentSlot.Magazine, Look = AttachmentLook.Drum,
                Level = 15, Classes = DrumUsers,
                Mods = new[] { M(AttachmentStat.Magazine, 2f), M(AttachmentStat.Reload, 1.3f),
                               M(AttachmentStat.AdsTime, 1.1f), M(AttachmentStat.MoveSpeed, 0.96f) }
            },

            // ---------------- Schaft ----------------
            new AttachmentData
            {
                Id = 50, Name = "Leichtschaft", Slot = AttachmentSlot.Stock, Look = AttachmentLook.LightStock,
                Level = 6, Classes = Shouldered,
                Mods = new[] { M(AttachmentStat.MoveSpeed, 1.04f), M(AttachmentStat.AdsTime, 0.93f),
                               M(AttachmentStat.RecoilVertical, 1.08f) }
            },
            new AttachmentData
            {
                Id = 51, Name = "Schwerer Schaft", Slot = AttachmentSlot.Stock, Look = AttachmentLook.HeavyStock,
                Level = 10, Classes = Shouldered,
                Mods = new[] { M(AttachmentStat.RecoilVertical, 0.86f), M(AttachmentStat.RecoilHorizontal, 0.9f),
                               M(AttachmentStat.AdsTime, 1.08f) }
            },
            new AttachmentData
            {
                Id = 52, Name = "Ohne Schaft", Slot = AttachmentSlot.Stock, Look = AttachmentLook.NoStock,
                Level = 13, Classes = Smgs,
                Mods = new[] { M(AttachmentStat.AdsTime, 0.8f), M(AttachmentStat.MoveSpeed, 1.06f),
                               M(AttachmentStat.RecoilVertical, 1.25f), M(AttachmentStat.RecoilHorizontal, 1.2f) }
            },

            // ---------------- Lauf ----------------
            new AttachmentData
            {
                Id = 60, Name = "Langer Lauf", Slot = AttachmentSlot.Barrel, Look = AttachmentLook.LongBarrel,
                Level = 4,
                Mods = new[] { M(AttachmentStat.Range, 1.25f), M(AttachmentStat.AdsTime, 1.06f),
                               M(AttachmentStat.MoveSpeed, 0.98f) }
            },
            new AttachmentData
            {
                Id = 61, Name = "Kurzer Lauf", Slot = AttachmentSlot.Barrel, Look = AttachmentLook.ShortBarrel,
                Level = 8,
                Mods = new[] { M(AttachmentStat.AdsTime, 0.9f), M(AttachmentStat.MoveSpeed, 1.03f),
                               M(AttachmentStat.Range, 0.82f) }
            },
            new AttachmentData
            {
                Id = 62, Name = "Schwerer Lauf", Slot = AttachmentSlot.Barrel, Look = AttachmentLook.HeavyBarrel,
                Level = 14, Classes = Heavy,
                Mods = new[] { M(AttachmentStat.RecoilVertical, 0.88f), M(AttachmentStat.Range, 1.15f),
                               M(AttachmentStat.AdsTime, 1.1f) }
            },

            // ---------------- Griff ----------------
            new AttachmentData
            {
                Id = 70, Name = "Gummigriff", Slot = AttachmentSlot.RearGrip, Look = AttachmentLook.RubberGrip,
                Level = 3,
                Mods = new[] { M(AttachmentStat.RecoilHorizontal, 0.9f), M(AttachmentStat.AdsTime, 1.02f) }
            },
            new AttachmentData
            {
                Id = 71, Name = "Stippling-Griff", Slot = AttachmentSlot.RearGrip, Look = AttachmentLook.StippledGrip,
                Level = 7,
                Mods = new[] { M(AttachmentStat.AdsTime, 0.94f), M(AttachmentStat.SprintToFire, 0.9f),
                               M(AttachmentStat.RecoilVertical, 1.04f) }
            },
            new AttachmentData
            {
                Id = 72, Name = "Schnellziehgriff", Slot = AttachmentSlot.RearGrip, Look = AttachmentLook.StippledGrip,
                Level = 5, Classes = Pistols,
                Mods = new[] { M(AttachmentStat.AdsTime, 0.88f), M(AttachmentStat.SprintToFire, 0.85f) }
            },
        };
    }

}
