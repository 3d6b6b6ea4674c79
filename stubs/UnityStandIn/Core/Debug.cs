// Stand-in for Unity's Debug API (not the engine): messages go to standard error with a prefix;
// Debug.Log can be silenced (UNITY_QUIET_LOG=1 or EngineLoop.QuietLog); lines are not drawn.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write("Log", message, null);

        public static void Log(object message, Object context) => Write("Log", message, context);

        public static void LogWarning(object message) => Write("Warning", message, null);

        public static void LogWarning(object message, Object context) => Write("Warning", message, context);

        public static void LogError(object message) => Write("Error", message, null);

        public static void LogError(object message, Object context) => Write("Error", message, context);

        public static void LogException(Exception exception) => Write("Exception", exception, null);

        public static void LogException(Exception exception, Object context) => Write("Exception", exception, context);

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
        {
        }

        static void Write(string level, object message, Object context)
        {
            string text = message == null ? "Null" : message.ToString();
            if (level == "Log" && EngineLoop.QuietLog) return;
            // The context object's name is added to the printed text; Unity leaves the message as
            // it is and uses the context only to select the object in the Editor.
            string where = (object)context != null && !context.m_Destroyed ? " (" + context.name + ")" : "";
            Console.Error.WriteLine("[" + level + "] " + text + where);
        }
    }
}
