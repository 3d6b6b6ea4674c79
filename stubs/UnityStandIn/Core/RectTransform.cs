// Stand-in for Unity's RectTransform API (not the engine): anchors, pivot, anchored position and
// size delta; rect and local position are computed plainly from the parent's rect. A rect
// transform without a rect parent (a root canvas) spans the screen.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchoredPosition = Vector2.zero;
        internal Vector2 m_SizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin
        {
            get { return m_AnchorMin; }
            set { m_AnchorMin = value; }
        }

        public Vector2 anchorMax
        {
            get { return m_AnchorMax; }
            set { m_AnchorMax = value; }
        }

        public Vector2 pivot
        {
            get { return m_Pivot; }
            set { m_Pivot = value; }
        }

        public Vector2 anchoredPosition
        {
            get { return m_AnchoredPosition; }
            set { m_AnchoredPosition = value; }
        }

        public Vector2 sizeDelta
        {
            get { return m_SizeDelta; }
            set { m_SizeDelta = value; }
        }

        // Lower-left corner relative to the anchors.
        public Vector2 offsetMin
        {
            get { return m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        // Upper-right corner relative to the anchors.
        public Vector2 offsetMax
        {
            get { return m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
            }
        }

        // The rectangle in local space, with the pivot at the origin.
        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        RectTransform RectParent => m_Parent as RectTransform;

        Vector2 Size
        {
            get
            {
                RectTransform p = RectParent;
                if ((object)p == null) return new Vector2(Screen.width, Screen.height);
                return Vector2.Scale(p.Size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
            }
        }

        // Point in the parent's local space the anchored position is measured from.
        Vector2 AnchorReference
        {
            get
            {
                RectTransform p = RectParent;
                if ((object)p == null) return Vector2.zero;
                Rect pr = p.rect;
                Vector2 anchor = new Vector2(
                    m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x,
                    m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y);
                return pr.min + Vector2.Scale(pr.size, anchor);
            }
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 xy = AnchorReference + m_AnchoredPosition;
            return new Vector3(xy.x, xy.y, m_LocalPosition.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            m_AnchoredPosition = new Vector2(value.x, value.y) - AnchorReference;
            m_LocalPosition = new Vector3(0f, 0f, value.z);
        }

        // Takes over the place of a plain Transform (same position, parent and children).
        internal void CopyFrom(Transform other)
        {
            m_LocalRotation = other.m_LocalRotation;
            m_LocalScale = other.m_LocalScale;
            m_LocalPosition = new Vector3(0f, 0f, other.m_LocalPosition.z);
            m_AnchoredPosition = new Vector2(other.m_LocalPosition.x, other.m_LocalPosition.y);
        }

        internal void CopyRectFrom(RectTransform other)
        {
            m_AnchorMin = other.m_AnchorMin;
            m_AnchorMax = other.m_AnchorMax;
            m_Pivot = other.m_Pivot;
            m_AnchoredPosition = other.m_AnchoredPosition;
            m_SizeDelta = other.m_SizeDelta;
        }
    }
}
