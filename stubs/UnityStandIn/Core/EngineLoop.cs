// Stand-in for Unity's player loop (not the engine; this class has no Unity counterpart): the
// start program and the tests drive the game through it. It boots (RuntimeInitializeOnLoadMethod
// hooks, first scene), steps frames (Start, FixedUpdate, Update, coroutines, async continuations,
// LateUpdate, deferred destroys, scene loads), runs in real time until
// Application.Quit, and resets everything between tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static MainThreadContext s_Context = new MainThreadContext();
        static CancellationTokenSource s_Exit = new CancellationTokenSource();
        static bool s_InFrame;
        static bool s_QuitDone;

        // Application.version.
        public static string Version { get; set; } = "1.0";

        // Application.dataPath: "<program folder>/Nightfall_Data", as in a Unity player build.
        public static string DataPath { get; set; } =
            Path.Combine(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), "Nightfall_Data");

        // Application.persistentDataPath (created when read).
        public static string PersistentDataPath { get; set; } = DefaultPersistentDataPath();

        // Silences Debug.Log (warnings and errors still print).
        public static bool QuietLog { get; set; } = Environment.GetEnvironmentVariable("UNITY_QUIET_LOG") == "1";

        public static bool QuitRequested { get; private set; }

        public static void RegisterScene(string name, Action build) => SceneManager.Register(name, build);

        // Runs the RuntimeInitializeOnLoadMethod hooks of the stand-in and the given assemblies
        // in Unity's order around loading the first scene.
        public static void Boot(string firstScene, params Assembly[] gameAssemblies)
        {
            InstallContext();
            var assemblies = new List<Assembly> { typeof(EngineLoop).Assembly };
            foreach (Assembly a in gameAssemblies)
                if (a != null && !assemblies.Contains(a)) assemblies.Add(a);
            List<(MethodInfo method, RuntimeInitializeLoadType type)> hooks = FindInitializers(assemblies);

            RunInitializers(hooks, RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(hooks, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(hooks, RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(hooks, RuntimeInitializeLoadType.BeforeSceneLoad);
            if (firstScene != null) SceneManager.LoadNow(firstScene, LoadSceneMode.Single);
            RunInitializers(hooks, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static List<(MethodInfo, RuntimeInitializeLoadType)> FindInitializers(List<Assembly> assemblies)
        {
            var hooks = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = Array.FindAll(e.Types, t => t != null);
                }
                foreach (Type type in types)
                {
                    if (type.ContainsGenericParameters) continue;
                    foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(false);
                        if (attr != null && m.GetParameters().Length == 0) hooks.Add((m, attr.loadType));
                    }
                }
            }
            return hooks;
        }

        static void RunInitializers(List<(MethodInfo method, RuntimeInitializeLoadType type)> hooks, RuntimeInitializeLoadType type)
        {
            foreach ((MethodInfo method, RuntimeInitializeLoadType t) in hooks)
            {
                if (t != type) continue;
                try
                {
                    method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        // One frame of dt seconds (clamped to Unity's maximum of 1/3 s).
        public static void Step(float dt)
        {
            InstallContext();
            if (dt < 0f || float.IsNaN(dt)) dt = 0f;
            if (dt > Time.MaximumDeltaTime) dt = Time.MaximumDeltaTime;
            s_InFrame = true;
            try
            {
                Time.BeginFrame(dt);
                EngineHooks.RaiseFrameStart();
                Lifecycle.RunStarts();

                float fixedDt = Time.fixedDeltaTime;
                while (fixedDt > 0f && Time.s_FixedTime + fixedDt <= Time.s_Time + 1e-6)
                {
                    Time.s_FixedTime += fixedDt;
                    Time.s_InFixedStep = true;
                    try
                    {
                        Lifecycle.Run(Lifecycle.Pass.FixedUpdate);
                        EngineHooks.RaiseFixedStep(fixedDt);
                    }
                    finally
                    {
                        Time.s_InFixedStep = false;
                    }
                }

                Lifecycle.Run(Lifecycle.Pass.Update);
                Coroutines.Run();
                s_Context.Pump();
                Lifecycle.Run(Lifecycle.Pass.LateUpdate);
                Lifecycle.ProcessDestroys();
                SceneManager.ProcessPending();
            }
            finally
            {
                s_InFrame = false;
            }
            if (QuitRequested) ProcessQuit();
        }

        public static void RunFrames(int n, float dt = 1f / 60f)
        {
            for (int i = 0; i < n; i++) Step(dt);
        }

        public static void RunFor(float seconds, float dt = 1f / 60f)
        {
            int frames = (int)Math.Ceiling(seconds / dt - 1e-4);
            RunFrames(Math.Max(frames, 1), dt);
        }

        // Steps frames with the measured time between them (about 60 per second) until
        // Application.Quit, or until perFrame returns false (then as if Quit was called). At the
        // end every object is destroyed, as when a player exits.
        public static void RunRealtime(Func<bool> perFrame = null)
        {
            const double frame = 1.0 / 60.0;
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            while (!QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                Step((float)(now - last));
                last = now;
                if (perFrame != null && !perFrame()) RequestQuit();
                double wait = last + frame - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            ProcessQuit();
            Lifecycle.DestroyAll();
        }

        // Makes an inactive prefab template: it and its children never run scripts and are not
        // found or destroyed by scene loads; Instantiate makes live copies.
        public static GameObject CreatePrefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.m_IsPrefab = true;
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        // Drops every object, scene, coroutine and queued continuation, resets Time and quitting,
        // and lets the other parts drop their state (EngineHooks.Reset), so tests can run one
        // after another in one process.
        public static void Reset()
        {
            s_InFrame = false;
            Lifecycle.ResetAll();
            Coroutines.ResetAll();
            SceneManager.ResetAll();
            Time.ResetAll();
            EngineHooks.RaiseReset();
            s_Context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(s_Context);
            s_Exit = new CancellationTokenSource();
            QuitRequested = false;
            s_QuitDone = false;
        }

        // ---- for the stand-in's parts ----

        internal static CancellationToken ExitToken => s_Exit.Token;

        internal static void RequestQuit()
        {
            QuitRequested = true;
            if (!s_InFrame) ProcessQuit();
        }

        static void ProcessQuit()
        {
            if (s_QuitDone) return;
            s_QuitDone = true;
            Lifecycle.SendApplicationQuit();
            try
            {
                s_Exit.Cancel();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        static void InstallContext()
        {
            if (SynchronizationContext.Current != s_Context) SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        static string DefaultPersistentDataPath()
        {
            string fromEnv = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
            if (!string.IsNullOrEmpty(fromEnv)) return fromEnv;
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, ".config", "unity3d", "Nightfall", "Nightfall");
        }

        // Continuations posted by async code are queued and run on the main thread inside
        // Step, as with Unity's synchronization context; Send runs inline.
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> m_Queue =
                new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state) => d(state);

            public override SynchronizationContext CreateCopy() => this;

            // Runs what was queued before this call; work queued meanwhile waits a frame.
            public void Pump()
            {
                int n = m_Queue.Count;
                while (n-- > 0 && m_Queue.TryDequeue(out var item))
                {
                    try
                    {
                        item.callback(item.state);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
