using System;
using System.Reflection;
using UnityEngine;

namespace Nightfall.Start.Scenes
{
    /// <summary>Marks a static, parameterless method that builds the named scene's content.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SceneAttribute : Attribute
    {
        public SceneAttribute(string name) => Name = name;

        public string Name { get; }
    }

    /// <summary>
    /// The scenes of the build: every [Scene] builder of this assembly (one file each in
    /// Start/Scenes), handed to the player loop by name.
    /// </summary>
    public static class SceneTable
    {
        public static void RegisterAll()
        {
            foreach (Type type in typeof(SceneTable).Assembly.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    SceneAttribute scene = method.GetCustomAttribute<SceneAttribute>();
                    if (scene != null)
                        EngineLoop.RegisterScene(scene.Name, (Action)method.CreateDelegate(typeof(Action)));
                }
            }
        }
    }
}
