// Stand-in for Unity's Netcode for GameObjects API (not the engine): hooks the network manager
// into the stand-in's player loop.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Netcode
{
    internal static class NetcodeRuntime
    {
#pragma warning disable CA2255 // the stand-in's parts register with the engine hooks this way
        [ModuleInitializer]
        internal static void Initialize()
        {
            EngineHooks.FrameStart += OnFrameStart;
            EngineHooks.Reset += NetworkManager.ResetStatics;
        }

#pragma warning restore CA2255

        private static void OnFrameStart()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager != null) manager.Tick();
        }
    }
}
