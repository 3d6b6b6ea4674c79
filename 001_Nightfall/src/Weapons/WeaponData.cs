/*
 * Describes one weapon asset (name, class, optional model key and stats), with ModelKey falling
 * back to the class name when model is null or empty.
 */
using UnityEngine;

namespace Nightfall.Weapons
{
    [CreateAssetMenu(menuName = "Nightfall/Waffe", fileName = "NeueWaffe")]
    public class WeaponData : ScriptableObject
    {
        public string displayName = "Waffe";
        public WeaponClass weaponClass;
        [Tooltip("Schlüssel des Waffenmodells (Model_<Schlüssel>), z.B. AR15. Leer = nach Waffenklasse.")]
        public string model;
        public WeaponStats stats = WeaponStats.AssaultRifleDefault;

        public string ModelKey => string.IsNullOrEmpty(model) ? weaponClass.ToString() : model;
    }
}
