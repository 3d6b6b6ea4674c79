/*
 * Defines a weapon catalog asset loaded from Resources, in which a weapon's id is its index in the
 * weapons array, plus the tuning values each weapon carries. Get bounds-checks ids, and IsPrimary
 * builds on Get to exclude PistolId. PrimaryIds and PreferredPrimary both filter through
 * IsPrimary. PreferredPrimary keeps the chosen id in PlayerPrefs and checks it against a newly
 * loaded catalog on every read.
 */
using UnityEngine;

namespace Nightfall.Weapons
{
    [CreateAssetMenu(menuName = "Nightfall/Waffenkatalog")]
    public class WeaponCatalog : ScriptableObject
    {
        public WeaponData[] weapons;

        public const int PistolId = 4;

        /// <summary>
        /// Resources.Load returns null when no asset of this type named NightfallArsenal is found,
        /// so callers such as PreferredPrimary must handle a null catalog.
        /// </summary>
        public static WeaponCatalog Load()
        {
            return Resources.Load<WeaponCatalog>("NightfallArsenal");
        }

        /// <summary>
        /// Returns null for a missing array, an out-of-range id or an empty slot, so a null result
        /// covers every unusable id.
        /// </summary>
        public WeaponData Get(int id)
        {
            if (weapons == null || id < 0 || id >= weapons.Length)
            {
                return null;
            }
            return weapons[id];
        }

        /// <summary>
        /// An id counts as primary when it is a valid, non-null slot other than PistolId.
        /// </summary>
        public bool IsPrimary(int id)
        {
            return id != PistolId && Get(id) != null;
        }

        /// <summary>
        /// Collects primary ids in ascending index order. With six slots, slot 2 empty and PistolId
        /// 4, the result is 0, 1, 3, 5. A null array yields an empty array.
        /// </summary>
        public int[] PrimaryIds()
        {
            System.Collections.Generic.List<int> ids = new System.Collections.Generic.List<int>();
            for (int i = 0; weapons != null && i < weapons.Length; i++)
            {
                if (IsPrimary(i))
                {
                    ids.Add(i);
                }
            }
            return ids.ToArray();
        }

        /// <summary>
        /// The setter stores any value without checking it. The getter returns 0 instead when the
        /// stored id is not primary or no catalog loads, so a stored 4 reads back as 0.
        /// </summary>
        public static int PreferredPrimary
        {
            get
            {
                int id = PlayerPrefs.GetInt("nightfall.loadout.primary", 0);
                WeaponCatalog catalog = Load();
                return catalog != null && catalog.IsPrimary(id) ? id : 0;
            }
            set
            {
                PlayerPrefs.SetInt("nightfall.loadout.primary", value);
                PlayerPrefs.Save();
            }
        }
    }

    [System.Serializable]
    public struct WeaponStats
    {
        [Header("Schaden")]
        public float damage;
        public float minDamage;
        [Tooltip("Ab dieser Distanz (m) nimmt der Schaden ab.")]
        public float falloffStart;
        [Tooltip("Ab dieser Distanz (m) gilt minDamage.")]
        public float falloffEnd;
        public float headMultiplier;
        public float limbMultiplier;
        public float range;

        [Header("Feuer")]
        public FireMode fireMode;
        public float roundsPerMinute;
        public int burstCount;
        public int magazineSize;
        public int reserveAmmo;
        public float reloadTime;
        public float emptyReloadTime;

        [Header("Genauigkeit (Grad)")]
        public float hipSpread;
        public float adsSpread;
        public float moveSpread;
        public float airSpread;
        public float spreadPerShot;
        public float maxSpread;
        public float spreadRecovery;
        [Tooltip("Kugeln pro Schuss (Schrotflinte), 0 oder 1 = normale Waffe.")]
        public int pellets;
        [Tooltip("Zusätzliche Streuung der Schrotkugeln in Grad.")]
        public float pelletSpread;

        [Header("Rückstoß (Grad pro Schuss)")]
        public float recoilVertical;
        public float recoilHorizontal;
        public float recoilAdsMultiplier;
        public float recoilReturnSpeed;
        public float viewKick;

        [Header("Handling")]
        public float adsTime;
        public float adsFov;
        public float moveSpeedMultiplier;
        public float adsMoveSpeedMultiplier;
        public float sprintToFireTime;

        /// <summary>
        /// Seconds between shots: 720 rounds per minute gives 60/720 ≈ 0.083 s. The rate is clamped
        /// to at least 1, so zero or negative values give 60 s instead of dividing by zero.
        /// </summary>
        public float FireInterval => 60f / Mathf.Max(1f, roundsPerMinute);

        /// <summary>
        /// Builds a new assault-rifle value on each access; WeaponData uses it as the starting
        /// stats for new assets.
        /// </summary>
        public static WeaponStats AssaultRifleDefault => new WeaponStats
        {
            damage = 28f,
            minDamage = 20f,
            falloffStart = 25f,
            falloffEnd = 50f,
            headMultiplier = 1.5f,
            limbMultiplier = 0.9f,
            range = 300f,
            fireMode = FireMode.Auto,
            roundsPerMinute = 720f,
            burstCount = 3,
            magazineSize = 30,
            reserveAmmo = 120,
            reloadTime = 2.1f,
            emptyReloadTime = 2.6f,
            hipSpread = 2.2f,
            adsSpread = 0.12f,
            moveSpread = 1.5f,
            airSpread = 4f,
            spreadPerShot = 0.25f,
            maxSpread = 6f,
            spreadRecovery = 6f,
            pellets = 1,
            pelletSpread = 0f,
            recoilVertical = 0.38f,
            recoilHorizontal = 0.18f,
            recoilAdsMultiplier = 0.75f,
            recoilReturnSpeed = 5f,
            viewKick = 1.4f,
            adsTime = 0.22f,
            adsFov = 55f,
            moveSpeedMultiplier = 0.96f,
            adsMoveSpeedMultiplier = 0.6f,
            sprintToFireTime = 0.15f
        };
    }
}
