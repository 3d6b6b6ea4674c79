using UnityEngine;

namespace Nightfall.Start.Scenes
{
    /// <summary>
    /// The scene MatchLoader passes through on the way to a map: only a camera; the loading
    /// screen itself lives on across scene loads (LoadingScreen).
    /// </summary>
    public static class LoadingScene
    {
        [Scene(SceneNames.Loading)]
        public static void Build()
        {
            new GameObject("Main Camera", typeof(Camera), typeof(AudioListener));
        }
    }
}
