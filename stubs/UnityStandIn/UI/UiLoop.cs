// Stand-in for Unity's UI upkeep (not the engine): root overlay canvases follow the screen size
// each frame; static UI state is dropped on reset.
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    internal static class UiLoop
    {
#pragma warning disable CA2255 // the stand-in's parts register with the engine hooks this way
        [ModuleInitializer]
        internal static void Init()
        {
            EngineHooks.FrameStart += Canvas.FitAll;
            EngineHooks.Reset += () =>
            {
                Canvas.All.Clear();
                EventSystem.ResetStatics();
            };
        }
#pragma warning restore CA2255
    }
}
