// Stand-in for Unity's event system API (UnityEngine.EventSystems, not the engine): the current
// EventSystem, the pointer-over-UI question and the handler interfaces the game implements.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    // Base of the UI components: the player loop calls these messages like on any MonoBehaviour.
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Systems = new List<EventSystem>();

        // The first enabled EventSystem, as in Unity.
        public static EventSystem current => Systems.Count > 0 ? Systems[0] : null;

        // The console has no pointer, so it is never over the UI.
        public bool IsPointerOverGameObject()
        {
            return false;
        }

        protected override void OnEnable()
        {
            Systems.Add(this);
        }

        protected override void OnDisable()
        {
            Systems.Remove(this);
        }

        internal static void ResetStatics()
        {
            Systems.Clear();
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        // Pointer movement since the last event, in pixels.
        public Vector2 delta { get; set; }
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }
}
