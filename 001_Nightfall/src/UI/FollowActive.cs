using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Keeps all children of this object active exactly while the source is
    /// active in the hierarchy, and enables this object's own Graphic (its
    /// background panel) the same way.
    /// </summary>
    public class FollowActive : MonoBehaviour
    {
        public GameObject source;

        void LateUpdate()
        {
            if (source == null) return;
            // activeInHierarchy, not activeSelf, so children hide when any parent of the source is
            // inactive too.
            bool active = source.activeInHierarchy;

            foreach (Transform child in transform)
                if (child.gameObject.activeSelf != active) child.gameObject.SetActive(active);

            // And its OWN background graphic.
            var self = GetComponent<Graphic>();
            if (self != null && self.enabled != active) self.enabled = active;
        }
    }
}
