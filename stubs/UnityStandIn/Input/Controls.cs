// Stand-in for Unity's Input System API (not the engine): axis, button, key, vector, stick and d-pad controls,
// and the press edge that buttons and actions track.
using System;

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_Value;
        // A derived control (a component of a vector, the any-key) reads from here instead of m_Value.
        internal Func<float> m_Source;

        public override float ReadValue()
        {
            return m_Source != null ? m_Source() : m_Value;
        }

        internal override float magnitude => Math.Abs(ReadValue());

        internal override Vector2 ReadVector()
        {
            return new Vector2(ReadValue(), 0f);
        }
    }

    // Press state as of the last input update, and the update in which it went down (-1: never).
    internal sealed class PressEdge
    {
        internal bool down;
        int m_PressedUpdate = -1;

        internal bool thisUpdate => m_PressedUpdate == InputRuntime.update;

        internal void Update(bool nowDown)
        {
            if (nowDown && !down)
                m_PressedUpdate = InputRuntime.update;
            down = nowDown;
        }
    }

    public class ButtonControl : AxisControl
    {
        internal const float PressPoint = 0.5f;

        // The runtime stamps the press edge each frame.
        readonly PressEdge m_Press = new PressEdge();

        public bool isPressed => ReadValue() >= PressPoint;
        public bool wasPressedThisFrame => m_Press.thisUpdate;

        internal void Stamp() => m_Press.Update(isPressed);
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 m_Value;

        public AxisControl x { get; }
        public AxisControl y { get; }

        public Vector2Control()
        {
            x = Add(new AxisControl(), "x");
            y = Add(new AxisControl(), "y");
            x.m_Source = () => ReadValue().x;
            y.m_Source = () => ReadValue().y;
        }

        public override Vector2 ReadValue()
        {
            return m_Value;
        }

        internal override float magnitude
        {
            get
            {
                Vector2 v = ReadValue();
                return (float)Math.Sqrt(v.x * v.x + v.y * v.y);
            }
        }

        internal override Vector2 ReadVector()
        {
            return ReadValue();
        }
    }

    public class StickControl : Vector2Control
    {
    }

    // Four buttons; the vector is (right - left, up - down).
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        public DpadControl()
        {
            up = Add(new ButtonControl(), "up");
            down = Add(new ButtonControl(), "down");
            left = Add(new ButtonControl(), "left");
            right = Add(new ButtonControl(), "right");
        }

        public override Vector2 ReadValue()
        {
            return new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
        }
    }
}
