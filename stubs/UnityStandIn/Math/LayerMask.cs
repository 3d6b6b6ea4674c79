// Stand-in for Unity's layer API (not the engine): LayerMask and the project's layer-name table.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        // Names of the 32 layers: Unity's builtin ones plus the game's (see NfLayers: 8-11).
        internal static readonly string[] Names = DefaultNames();

        static string[] DefaultNames()
        {
            string[] n = new string[32];
            n[0] = "Default";
            n[1] = "TransparentFX";
            n[2] = "Ignore Raycast";
            n[4] = "Water";
            n[5] = "UI";
            n[8] = "Player";
            n[9] = "Hitbox";
            n[10] = "Projectile";
            n[11] = "Ragdoll";
            return n;
        }

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < Names.Length; i++)
            {
                if (Names[i] != null && Names[i] == layerName) return i;
            }
            return -1;
        }

        public static string LayerToName(int layer)
        {
            return layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        public override string ToString() => m_Mask.ToString();
    }
}
