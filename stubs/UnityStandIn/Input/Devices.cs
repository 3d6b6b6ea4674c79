// Stand-in for Unity's Input System API (not the engine): the keyboard, mouse and gamepad the stand-in always has.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Only these keys exist here, and only four of them get a property, while Unity's Keyboard
        /// also has numpad and other keys and a property for every key.
        /// </summary>
        static readonly string[] KeyNames =
        {
            "space", "enter", "tab", "backquote", "quote", "semicolon", "comma", "period", "slash",
            "backslash", "leftBracket", "rightBracket", "minus", "equals",
            "a", "b", "c", "d", "e", "f", "g", "h", "i", "j", "k", "l", "m",
            "n", "o", "p", "q", "r", "s", "t", "u", "v", "w", "x", "y", "z",
            "digit1", "digit2", "digit3", "digit4", "digit5", "digit6", "digit7", "digit8", "digit9", "digit0",
            "leftShift", "rightShift", "leftAlt", "rightAlt", "leftCtrl", "rightCtrl",
            "escape", "leftArrow", "rightArrow", "upArrow", "downArrow", "backspace",
            "pageDown", "pageUp", "home", "end", "insert", "delete", "capsLock",
            "f1", "f2", "f3", "f4", "f5", "f6", "f7", "f8", "f9", "f10", "f11", "f12",
        };

        internal readonly List<KeyControl> m_Keys = new List<KeyControl>();

        public static Keyboard current => InputRuntime.keyboard;

        // Pressed while any key is held.
        public ButtonControl anyKey { get; }
        public KeyControl qKey { get; }
        public KeyControl eKey { get; }
        public KeyControl escapeKey { get; }
        public KeyControl tabKey { get; }

        internal Keyboard() : base("Keyboard")
        {
            anyKey = Add(new ButtonControl(), "anyKey", "Any Key");
            foreach (string keyName in KeyNames)
                m_Keys.Add(Add(new KeyControl(), keyName));
            anyKey.m_Source = () =>
            {
                foreach (KeyControl key in m_Keys)
                {
                    if (key.isPressed)
                        return 1f;
                }
                return 0f;
            };
            qKey = (KeyControl)Child("q");
            eKey = (KeyControl)Child("e");
            escapeKey = (KeyControl)Child("escape");
            tabKey = (KeyControl)Child("tab");
        }
    }

    /// <summary>
    /// Unity's Mouse also has forward and back buttons, while only these six controls exist here.
    /// </summary>
    public class Mouse : InputDevice
    {
        public static Mouse current => InputRuntime.mouse;

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        internal Mouse() : base("Mouse")
        {
            position = Add(new Vector2Control(), "position");
            delta = Add(new Vector2Control(), "delta");
            scroll = Add(new Vector2Control(), "scroll");
            leftButton = Add(new ButtonControl(), "leftButton");
            rightButton = Add(new ButtonControl(), "rightButton");
            middleButton = Add(new ButtonControl(), "middleButton");
        }
    }

    /// <summary>
    /// Unity's Gamepad also names the face buttons by layout, such as aButton or crossButton, while
    /// only the compass names exist here.
    /// </summary>
    public class Gamepad : InputDevice
    {
        public static Gamepad current => InputRuntime.gamepad;

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }

        internal Gamepad() : base("Gamepad")
        {
            buttonSouth = Add(new ButtonControl(), "buttonSouth");
            buttonEast = Add(new ButtonControl(), "buttonEast");
            buttonNorth = Add(new ButtonControl(), "buttonNorth");
            buttonWest = Add(new ButtonControl(), "buttonWest");
            startButton = Add(new ButtonControl(), "start");
            selectButton = Add(new ButtonControl(), "select");
            leftShoulder = Add(new ButtonControl(), "leftShoulder");
            rightShoulder = Add(new ButtonControl(), "rightShoulder");
            leftTrigger = Add(new ButtonControl(), "leftTrigger");
            rightTrigger = Add(new ButtonControl(), "rightTrigger");
            leftStickButton = Add(new ButtonControl(), "leftStickPress");
            rightStickButton = Add(new ButtonControl(), "rightStickPress");
            leftStick = Add(new StickControl(), "leftStick");
            rightStick = Add(new StickControl(), "rightStick");
            dpad = Add(new DpadControl(), "dpad", "D-Pad");
        }
    }
}
