// Stand-in for Unity's ScriptableObject API (not the engine): data objects created with
// CreateInstance; Awake and OnEnable run on creation.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.InitScriptableObject(so);
            return so;
        }
    }
}
