// Stand-in for UnityEngine's RaycastHit: what a physics query found.
namespace UnityEngine;

public struct RaycastHit
{
    private Collider _collider;

    public Vector3 point { get; set; }

    public Vector3 normal { get; set; }

    public float distance { get; set; }

    public Collider collider
    {
        get => _collider;
        internal set => _collider = value;
    }

    public Rigidbody rigidbody => _collider != null ? _collider.attachedRigidbody : null;

    // As in Unity: the rigidbody's transform when the collider has one, else the collider's own.
    public Transform transform
    {
        get
        {
            Rigidbody body = rigidbody;
            if (body != null)
            {
                return body.transform;
            }
            return _collider != null ? _collider.transform : null;
        }
    }
}
