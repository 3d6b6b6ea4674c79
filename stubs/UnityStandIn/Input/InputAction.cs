// Stand-in for Unity's Input System API (not the engine): actions with bindings, 2D composites and overrides.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough,
    }

    public sealed class InputAction : IDisposable
    {
        internal sealed class Binding
        {
            public string name;
            public string path;
            public string overridePath;
            public bool isComposite;
            public bool isPartOfComposite;

            // Control resolved from effectivePath for one set of devices.
            InputControl m_Control;
            string m_ResolvedPath;
            int m_ResolvedGeneration = -1;

            public string effectivePath => overridePath ?? path;

            public InputControl control
            {
                get
                {
                    string p = effectivePath;
                    if (m_ResolvedGeneration != InputRuntime.generation || m_ResolvedPath != p)
                    {
                        m_Control = InputSystem.FindControl(p);
                        m_ResolvedPath = p;
                        m_ResolvedGeneration = InputRuntime.generation;
                    }
                    return m_Control;
                }
            }
        }

        internal readonly List<Binding> m_Bindings = new List<Binding>();
        bool m_Enabled;
        readonly PressEdge m_Press = new PressEdge();

        public string name { get; }
        public bool enabled => m_Enabled;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            if (binding != null)
                AddBindingEntry(new Binding { path = binding });
        }

        internal void AddBindingEntry(Binding binding)
        {
            m_Bindings.Add(binding);
        }

        public void Enable()
        {
            if (m_Enabled)
                return;
            m_Enabled = true;
            // A control already held when the action is enabled does not count as a press.
            m_Press.down = Actuation() >= ButtonControl.PressPoint;
            InputRuntime.actions.Add(this);
        }

        public void Disable()
        {
            if (!m_Enabled)
                return;
            m_Enabled = false;
            m_Press.down = false;
            InputRuntime.actions.Remove(this);
        }

        public void Dispose()
        {
            Disable();
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            Vector2 value = m_Enabled ? Strongest(out _) : new Vector2(0f, 0f);
            if (typeof(TValue) == typeof(Vector2))
                return (TValue)(object)value;
            if (typeof(TValue) == typeof(float))
                return (TValue)(object)value.x;
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from action '{name}'");
        }

        public bool IsPressed()
        {
            return m_Enabled && Actuation() >= ButtonControl.PressPoint;
        }

        public bool WasPressedThisFrame()
        {
            return m_Enabled && m_Press.thisUpdate;
        }

        // Called by the runtime after each frame's input is applied.
        internal void UpdateState() => m_Press.Update(Actuation() >= ButtonControl.PressPoint);

        float Actuation()
        {
            Strongest(out float magnitude);
            return magnitude;
        }

        // Like Unity, the binding actuated the most decides the action's value.
        Vector2 Strongest(out float bestMagnitude)
        {
            Vector2 best = new Vector2(0f, 0f);
            bestMagnitude = 0f;
            for (int i = 0; i < m_Bindings.Count; i++)
            {
                Binding binding = m_Bindings[i];
                if (binding.isPartOfComposite)
                    continue;
                Vector2 value;
                if (binding.isComposite)
                {
                    value = Composite(i);
                }
                else
                {
                    InputControl control = binding.control;
                    if (control == null)
                        continue;
                    value = control.ReadVector();
                }
                float magnitude = (float)Math.Sqrt(value.x * value.x + value.y * value.y);
                if (magnitude > bestMagnitude)
                {
                    best = value;
                    bestMagnitude = magnitude;
                }
            }
            return best;
        }

        // 2DVector / Dpad composite: each part pressed or not, the result normalized.
        Vector2 Composite(int index)
        {
            float x = 0f;
            float y = 0f;
            for (int i = index + 1; i < m_Bindings.Count && m_Bindings[i].isPartOfComposite; i++)
            {
                InputControl control = m_Bindings[i].control;
                if (control == null || control.magnitude < ButtonControl.PressPoint)
                    continue;
                switch (m_Bindings[i].name?.ToLowerInvariant())
                {
                    case "up": y += 1f; break;
                    case "down": y -= 1f; break;
                    case "left": x -= 1f; break;
                    case "right": x += 1f; break;
                }
            }
            float length = (float)Math.Sqrt(x * x + y * y);
            return length > 1f ? new Vector2(x / length, y / length) : new Vector2(x, y);
        }
    }

    public static class InputActionSetupExtensions
    {
        public struct BindingSyntax
        {
        }

        public struct CompositeSyntax
        {
            readonly InputAction m_Action;

            internal CompositeSyntax(InputAction action)
            {
                m_Action = action;
            }

            public CompositeSyntax With(string name, string binding)
            {
                m_Action.AddBindingEntry(new InputAction.Binding { name = name, path = binding, isPartOfComposite = true });
                return this;
            }
        }

        public static BindingSyntax AddBinding(this InputAction action, string path)
        {
            action.AddBindingEntry(new InputAction.Binding { path = path });
            return new BindingSyntax();
        }

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite)
        {
            action.AddBindingEntry(new InputAction.Binding { name = composite, path = composite, isComposite = true });
            return new CompositeSyntax(action);
        }
    }

    public static class InputActionRebindingExtensions
    {
        // Index counts every binding in order, a composite and each of its parts included.
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            if (bindingIndex < 0 || bindingIndex >= action.m_Bindings.Count)
                throw new ArgumentOutOfRangeException(nameof(bindingIndex));
            action.m_Bindings[bindingIndex].overridePath = path;
        }
    }
}
