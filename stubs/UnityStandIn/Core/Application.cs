// Stand-in for Unity's Application API (not the engine): version, data folders, quitting. The
// values come from EngineLoop, which the start program and tests set.
using System;
using System.IO;
using System.Threading;

namespace UnityEngine
{
    public static class Application
    {
        public static string version => EngineLoop.Version;

        // As in a Unity player: "<game folder>/<product>_Data", so its parent is the game folder.
        public static string dataPath => EngineLoop.DataPath;

        public static string persistentDataPath
        {
            get
            {
                string path = EngineLoop.PersistentDataPath;
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static bool isEditor => false;

        public static bool isPlaying => true;

        public static CancellationToken exitCancellationToken => EngineLoop.ExitToken;

        // Ends the player loop at the end of the current frame; OnApplicationQuit is sent then.
        public static void Quit() => EngineLoop.RequestQuit();
    }
}
