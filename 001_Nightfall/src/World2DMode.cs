using UnityEngine;

namespace Nightfall
{
    // How a world-space 2D sprite orients toward the viewing camera.
    public enum World2DMode
    {
        Fixed,              // no camera rotation; keeps its world orientation (barrel sights)
        FaceCamera,         // full billboard: yaws and pitches so it always faces the camera (hit markers)
        FaceCameraUpright   // yaws only, stays vertical (nameplates, marks)
    }
}
