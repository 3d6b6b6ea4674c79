// Stand-in for the Input System's UI input module (UnityEngine.InputSystem.UI, not the package):
// a scene may carry one next to its EventSystem; the console front-end does the UI input here.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : UIBehaviour
    {
    }
}
