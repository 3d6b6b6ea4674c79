// Stand-in only, not part of Unity's API: the stand-in's input feed. The console front-end and the tests
// press keys and buttons and move the mouse through InputFeed; the changes take effect at the
// start of the next frame, so wasPressedThisFrame holds for exactly one frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputFeed
    {
        // Front-end names: "q", "space", "shift", "1", "f1", "mouse.left", "gamepad.start",
        // "gamepad.dpad.up", or Unity paths such as "<Mouse>/leftButton". Case-insensitive.
        static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "keyboard/shift", "leftShift" },
            { "keyboard/ctrl", "leftCtrl" },
            { "keyboard/control", "leftCtrl" },
            { "keyboard/alt", "leftAlt" },
            { "keyboard/esc", "escape" },
            { "keyboard/return", "enter" },
            { "keyboard/up", "upArrow" },
            { "keyboard/down", "downArrow" },
            { "keyboard/left", "leftArrow" },
            { "keyboard/right", "rightArrow" },
            { "mouse/left", "leftButton" },
            { "mouse/right", "rightButton" },
            { "mouse/middle", "middleButton" },
            { "gamepad/startButton", "start" },
            { "gamepad/selectButton", "select" },
            { "gamepad/leftStickButton", "leftStickPress" },
            { "gamepad/rightStickButton", "rightStickPress" },
        };

        // Held from the next frame on.
        public static void Press(string control)
        {
            InputRuntime.Enqueue(Button(control), 1f);
        }

        public static void Release(string control)
        {
            InputRuntime.Enqueue(Button(control), 0f);
        }

        // Down for exactly one frame: pressed in the next frame, released in the one after.
        public static void Tap(string control)
        {
            ButtonControl button = Button(control);
            InputRuntime.Enqueue(button, 1f);
            InputRuntime.Enqueue(button, 0f);
        }

        // Mouse delta of the next frame only; calls before that frame add up.
        public static void MoveMouse(float dx, float dy)
        {
            InputRuntime.AddDelta(dx, dy);
        }

        static ButtonControl Button(string control)
        {
            if (Find(control) is not ButtonControl button)
                throw new ArgumentException($"'{control}' is not a button");
            return button;
        }

        static InputControl Find(string control)
        {
            string text = (control ?? string.Empty).Trim();
            InputControl found;
            if (text.StartsWith("<") || text.StartsWith("/"))
            {
                found = InputSystem.FindControl(text);
            }
            else
            {
                string device = "keyboard";
                string rest = text;
                int dot = text.IndexOf('.');
                if (dot > 0)
                {
                    device = text.Substring(0, dot);
                    rest = text.Substring(dot + 1).Replace('.', '/');
                }
                if (rest.Length == 1 && char.IsDigit(rest[0]) && device.Equals("keyboard", StringComparison.OrdinalIgnoreCase))
                    rest = "digit" + rest;
                if (Aliases.TryGetValue(device + "/" + rest, out string alias))
                    rest = alias;
                found = InputSystem.FindControl("<" + device + ">/" + rest);
            }
            if (found == null)
                throw new ArgumentException($"unknown control '{control}'");
            return found;
        }
    }

    // The stand-in's input state: devices, queued input and the enabled actions, advanced at each frame start.
    internal static class InputRuntime
    {
        struct Change
        {
            public AxisControl control;
            public float value;
        }

        static readonly object s_Lock = new object();
        static readonly List<Change> s_Queue = new List<Change>();
        static float s_DeltaX, s_DeltaY;

        // Number of frames whose input has been applied; "this frame" means the current value.
        internal static int update;
        // Bumped when the devices are replaced, so actions resolve their bindings again.
        internal static int generation;
        internal static Keyboard keyboard;
        internal static Mouse mouse;
        internal static Gamepad gamepad;
        internal static InputDevice[] devices = new InputDevice[0];
        // Every button of the devices, stamped at each frame start.
        static ButtonControl[] s_Buttons;
        internal static readonly List<InputAction> actions = new List<InputAction>();

        [ModuleInitializer]
        internal static void Initialize()
        {
            CreateDevices();
            EngineHooks.FrameStart += OnFrameStart;
            EngineHooks.Reset += OnReset;
        }

        static void CreateDevices()
        {
            keyboard = new Keyboard();
            mouse = new Mouse();
            gamepad = new Gamepad();
            devices = new InputDevice[] { keyboard, mouse, gamepad };
            s_Buttons = devices.SelectMany(d => d.Tree()).OfType<ButtonControl>().ToArray();
            generation++;
        }

        internal static void Enqueue(ButtonControl control, float value)
        {
            lock (s_Lock)
                s_Queue.Add(new Change { control = control, value = value });
        }

        internal static void AddDelta(float x, float y)
        {
            lock (s_Lock)
            {
                s_DeltaX += x;
                s_DeltaY += y;
            }
        }

        static void OnFrameStart()
        {
            update++;
            lock (s_Lock)
            {
                mouse.delta.m_Value = new Vector2(s_DeltaX, s_DeltaY);
                s_DeltaX = s_DeltaY = 0f;
                ApplyQueue();
            }
            foreach (ButtonControl button in s_Buttons)
                button.Stamp();
            foreach (InputAction action in actions)
                action.UpdateState();
        }

        // Applies queued changes in order; a control changes at most once per frame, so its later
        // changes (the release of a tap) wait for the next frame.
        static void ApplyQueue()
        {
            if (s_Queue.Count == 0)
                return;
            var changed = new HashSet<InputControl>();
            var waiting = new List<Change>();
            foreach (Change change in s_Queue)
            {
                if (changed.Contains(change.control))
                {
                    waiting.Add(change);
                    continue;
                }
                if (change.control.m_Value == change.value)
                    continue;
                change.control.m_Value = change.value;
                changed.Add(change.control);
            }
            s_Queue.Clear();
            s_Queue.AddRange(waiting);
        }

        static void OnReset()
        {
            lock (s_Lock)
            {
                s_Queue.Clear();
                s_DeltaX = s_DeltaY = 0f;
            }
            foreach (InputAction action in actions.ToArray())
                action.Disable();
            actions.Clear();
            CreateDevices();
        }
    }
}
