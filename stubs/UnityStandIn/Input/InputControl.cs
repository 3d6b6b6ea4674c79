// Stand-in for Unity's Input System API (not the engine): the control tree that devices are made of.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputControl m_Parent;
        internal InputDevice m_Device;
        internal readonly List<InputControl> m_Children = new List<InputControl>();

        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputDevice device => m_Device;

        // Unity's form: "/Keyboard/w".
        public string path => m_Parent == null ? "/" + name : m_Parent.path + "/" + name;

        // How far the control is actuated (0 at rest); actions use it to pick a binding and for presses.
        internal abstract float magnitude { get; }

        // The value as a vector for actions; scalar controls put it in x.
        internal abstract Vector2 ReadVector();

        internal T Add<T>(T child, string childName, string childDisplayName = null) where T : InputControl
        {
            child.name = childName;
            child.displayName = childDisplayName ?? InputControlPath.DisplayNameOf(childName);
            child.m_Parent = this;
            foreach (InputControl c in child.Tree())
                c.m_Device = m_Device;
            m_Children.Add(child);
            return child;
        }

        internal InputControl Child(string childName)
        {
            foreach (InputControl child in m_Children)
            {
                if (string.Equals(child.name, childName, StringComparison.OrdinalIgnoreCase))
                    return child;
            }
            return null;
        }

        // This control and everything below it.
        internal IEnumerable<InputControl> Tree()
        {
            yield return this;
            foreach (InputControl child in m_Children)
            {
                foreach (InputControl c in child.Tree())
                    yield return c;
            }
        }

        public override string ToString()
        {
            return path;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public abstract class InputDevice : InputControl
    {
        protected InputDevice(string deviceName)
        {
            name = deviceName;
            displayName = deviceName;
            m_Device = this;
        }

        internal override float magnitude => 0f;

        internal override Vector2 ReadVector()
        {
            return new Vector2(0f, 0f);
        }
    }
}
