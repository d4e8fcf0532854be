// Stand-in for UnityEngine.Camera: a Behaviour keeping its lens settings; Camera.main is the first
// enabled camera tagged "MainCamera" on an active object, as in Unity.
namespace UnityEngine;

public class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;

    public static Camera main
    {
        get
        {
            foreach (Camera cam in Object.FindObjectsOfType<Camera>())
                if (cam.enabled && cam.CompareTag("MainCamera")) return cam;
            return null;
        }
    }
}
