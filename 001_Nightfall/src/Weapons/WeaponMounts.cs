using UnityEngine;

namespace Nightfall.Weapons
{
    /// <summary>
    /// Standard-Anbaupunkte am Waffenmodell (Aufsätze). Fehlen sie an einem
    /// Modell, legt Ensure sie an den Standardstellen an.
    /// </summary>
    public static class WeaponMounts
    {
        public const string Optic = "Mount_Optic";
        public const string Muzzle = "Mount_Muzzle";
        public const string Underbarrel = "Mount_Underbarrel";
        public const string Laser = "Mount_Laser";

        public static Transform Get(Transform model, string mount)
        {
            return model != null ? model.Find(mount) : null;
        }

        /// <summary>Legt die Anbaupunkte an die Standardstellen an; was schon da
        ///         ist, bleibt unangetastet.</summary>
        public static void Ensure(Transform model, bool pistol)
        {
            // Only the missing mounts are added; Create leaves existing ones in place.
            if (model == null) return;

            // Every other point is derived from the muzzle, so it must be resolved first.
            Vector3 muzzle = MuzzlePosition(model);
            Transform sight = model.Find("RearSightL") ?? model.Find("RearSightBase");
            float rearSightZ = sight != null ? sight.localPosition.z : 0f;
            Transform grip = model.Find("LeftGrip");
            // Pistols ignore LeftGrip and use a point below the muzzle halfway down the barrel,
            // e.g. muzzle (0, -0.04, 0.4) gives (0, -0.08, 0.2).
            Vector3 gripPosition = grip != null && !pistol
                ? grip.localPosition
                : new Vector3(0f, muzzle.y - 0.04f, muzzle.z * 0.5f);

            Vector3 optic = pistol
                ? new Vector3(0f, 0f, rearSightZ + 0.045f)
                : new Vector3(0f, 0f, Mathf.Clamp(rearSightZ + 0.07f, -0.04f, 0.10f));
            Vector3 underbarrel = new Vector3(0f, gripPosition.y + 0.012f, gripPosition.z + 0.05f);
            Vector3 laser = pistol
                ? new Vector3(0f, muzzle.y - 0.035f, muzzle.z - 0.06f)
                : new Vector3(0.03f, muzzle.y, Mathf.Min(gripPosition.z + 0.10f, muzzle.z - 0.08f));

            Create(model, Optic, optic);
            Create(model, Muzzle, muzzle);
            Create(model, Underbarrel, underbarrel);
            Create(model, Laser, laser);
        }

        static void Create(Transform model, string name, Vector3 position)
        {
            if (model.Find(name) != null) return;
            // The mounts take the model's layer so that layer-based cameras and culling treat them
            // like the gun.
            GameObject mount = new GameObject(name) { layer = model.gameObject.layer };
            // With false, the mount keeps a local position of zero under the model rather than its
            // world position.
            mount.transform.SetParent(model, false);
            mount.transform.localPosition = position;
        }

        /// <summary>
        /// An explicit MuzzlePoint wins; otherwise the barrel mesh reaching farthest forward is
        /// used; with neither, the fallback (0, -0.04, 0.4) is returned.
        /// </summary>
        static Vector3 MuzzlePosition(Transform model)
        {
            Transform exit = model.Find("MuzzlePoint");
            if (exit != null) return exit.localPosition;
            Vector3 result = new Vector3(0f, -0.04f, 0.4f);
            float farthest = float.MinValue;
            foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!renderer.name.StartsWith("Barrel")) continue;
                Vector3 center = model.InverseTransformPoint(renderer.bounds.center);
                // The tip is estimated as the centre plus the length of the extents vector (already
                // half the size), since the bounds are world-aligned and not along the barrel.
                float tip = center.z + model.InverseTransformVector(renderer.bounds.extents).magnitude;
                if (tip <= farthest) continue;
                farthest = tip;
                result = new Vector3(0f, center.y, tip);
            }
            return result;
        }
    }
}
