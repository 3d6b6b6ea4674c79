using UnityEngine;

namespace Nightfall
{
    /// Layer-Konvention an einer Stelle, damit Schuss-Raycast, Sichttests und Ragdolls
    /// übereinstimmen.
    public static class NfLayers
    {
        public const int Player = 8;      // Akteure
        public const int Hitbox = 9;      // Hitbox-Collider
        public const int Projectile = 10; // physikalische Projektile
        public const int Ragdoll = 11;    // tote Akteure

        public const string RagdollName = "Ragdoll";
        public const string PlayerName = "Player";
        public const string HitboxName = "Hitbox";
        public const string ProjectileName = "Projectile";

        /// Linien-Schuss trifft Hitboxen und Welt, aber keine Akteur-Kapseln, Projektile
        /// oder toten Akteure.
        public static int ShotMask => ~((1 << Player) | (1 << Projectile) | (1 << Ragdoll));

        /// Welt-/Sichtmaske: nur Umgebung, ohne Ignore Raycast, Akteure, Hitboxen, Projektile
        /// und tote Akteure.
        public static int WorldMask => ~((1 << 2) | (1 << Player) | (1 << Hitbox) | (1 << Projectile) | (1 << Ragdoll));

        /// Idempotente Kollisionsmatrix: Akteure ignorieren Hitboxen und Projektile, Hitboxen
        /// einander; tote Akteure kollidieren weder mit Akteuren, Hitboxen, Projektilen noch
        /// miteinander.
        public static void ConfigureCollisions()
        {
            // IgnoreLayerCollision only sets flags, so calling this more than once changes
            // nothing.
            Physics.IgnoreLayerCollision(Player, Hitbox, true);
            Physics.IgnoreLayerCollision(Hitbox, Hitbox, true);
            Physics.IgnoreLayerCollision(Player, Projectile, true);

            Physics.IgnoreLayerCollision(Ragdoll, Player, true);
            Physics.IgnoreLayerCollision(Ragdoll, Hitbox, true);
            Physics.IgnoreLayerCollision(Ragdoll, Projectile, true);
            Physics.IgnoreLayerCollision(Ragdoll, Ragdoll, true);
        }

        /// Layer samt allen Unterelementen setzen.
        public static void SetLayerRecursively(GameObject go, int layer)
        {
            go.layer = layer;
            // Depth-first recursion, so very deep hierarchies go deeper on the call stack.
            foreach (Transform child in go.transform) SetLayerRecursively(child.gameObject, layer);
        }
    }
}
