// Stand-in for Unity's Input System API (not the engine): control lookup by path and readable names of paths.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        // "<Keyboard>/w", "/Mouse/leftButton", "<Gamepad>/dpad/up" -> the control of the current device, or null.
        public static InputControl FindControl(string path)
        {
            return InputControlPath.Resolve(path, out _);
        }
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions
        {
            None = 0,
            OmitDevice = 2,
        }

        // "<Keyboard>/leftShift" -> "Left Shift [Keyboard]"; nested controls join with "/".
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;
            string[] parts = Split(path, out string deviceName);
            InputControl current = InputControlPath.Device(deviceName);
            var text = new StringBuilder();
            foreach (string part in parts)
            {
                current = current?.Child(part);
                if (text.Length > 0)
                    text.Append('/');
                text.Append(current != null ? current.displayName : part);
            }
            if ((options & HumanReadableStringOptions.OmitDevice) == 0 && deviceName.Length > 0)
                text.Append(" [").Append(deviceName).Append(']');
            return text.ToString();
        }

        internal static InputControl Resolve(string path, out string deviceName)
        {
            deviceName = string.Empty;
            if (string.IsNullOrEmpty(path))
                return null;
            string[] parts = Split(path, out deviceName);
            InputControl current = Device(deviceName);
            foreach (string part in parts)
            {
                if (current == null)
                    return null;
                current = current.Child(part);
            }
            return current is InputDevice ? null : current;
        }

        internal static InputDevice Device(string deviceName)
        {
            foreach (InputDevice device in InputRuntime.devices)
            {
                if (string.Equals(device.name, deviceName, StringComparison.OrdinalIgnoreCase))
                    return device;
            }
            return null;
        }

        // Splits "<Device>/a/b" or "/Device/a/b" into the device name and the control names below it.
        static string[] Split(string path, out string deviceName)
        {
            path = path.Trim();
            var parts = new List<string>();
            deviceName = string.Empty;
            if (path.StartsWith("<"))
            {
                int close = path.IndexOf('>');
                if (close < 0)
                    close = path.Length;
                deviceName = path.Substring(1, Math.Max(0, close - 1));
                path = close < path.Length ? path.Substring(close + 1) : string.Empty;
            }
            foreach (string part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                parts.Add(part);
            if (deviceName.Length == 0 && parts.Count > 0)
            {
                deviceName = parts[0];
                parts.RemoveAt(0);
            }
            return parts.ToArray();
        }

        // Display name from a control name: "leftShift" -> "Left Shift", "w" -> "W", "digit1" -> "1".
        internal static string DisplayNameOf(string controlName)
        {
            if (controlName.StartsWith("digit") && controlName.Length == 6)
                return controlName.Substring(5);
            switch (controlName)
            {
                case "leftCtrl": return "Left Control";
                case "rightCtrl": return "Right Control";
                case "backquote": return "`";
                case "quote": return "'";
                case "semicolon": return ";";
                case "comma": return ",";
                case "period": return ".";
                case "slash": return "/";
                case "backslash": return "\\";
                case "leftBracket": return "[";
                case "rightBracket": return "]";
                case "minus": return "-";
                case "equals": return "=";
            }
            var text = new StringBuilder();
            for (int i = 0; i < controlName.Length; i++)
            {
                char c = controlName[i];
                if (i == 0)
                    text.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c))
                    text.Append(' ').Append(c);
                else
                    text.Append(c);
            }
            return text.ToString();
        }
    }
}
