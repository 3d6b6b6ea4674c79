using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Keeps a UI Graphic's alpha identical to another Graphic's, every frame
    /// in LateUpdate, so the two fade together.
    /// </summary>
    [RequireComponent(typeof(Graphic))]
    public class FollowAlpha : MonoBehaviour
    {
        public Graphic source;

        Graphic _self;

        void Awake() => _self = GetComponent<Graphic>();

        void LateUpdate()
        {
            // With no source the alpha stays at its last value.
            if (source == null) return;
            // The CANVAS renderer's value, not the component's color: fades
            // go through the renderer.
            _self.canvasRenderer.SetAlpha(source.canvasRenderer.GetColor().a);
        }
    }
}
