using UnityEngine;

namespace Nightfall.Start.Prefabs
{
    /// <summary>Small helpers for building scene and prefab content in code (no art: primitives).</summary>
    internal static class SceneKit
    {
        /// <summary>An empty object under parent (or at the root) at a local position.</summary>
        public static GameObject Child(Transform parent, string name, Vector3 localPosition, int layer = 0)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.layer = layer;
            return go;
        }

        /// <summary>A primitive under parent; without keepCollider it is drawn only.</summary>
        public static GameObject Shape(PrimitiveType type, Transform parent, string name, Vector3 localPosition,
            Vector3 scale, Material material, bool keepCollider = false, int layer = 0)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            if (!keepCollider) UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localScale = scale;
            go.layer = layer;
            go.GetComponent<Renderer>().sharedMaterial = material;
            return go;
        }

        public static Material Lit(Color color)
        {
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            m.SetColor("_BaseColor", color);
            return m;
        }

        public static Material Unlit(Color color)
        {
            var m = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            m.SetColor("_BaseColor", color);
            return m;
        }
    }
}
