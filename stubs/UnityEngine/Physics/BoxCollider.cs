// Stand-in for UnityEngine's BoxCollider: an exact oriented box.
namespace UnityEngine;

public class BoxCollider : Collider
{
    public Vector3 center { get; set; } = Vector3.zero;

    public Vector3 size { get; set; } = Vector3.one;

    internal override bool TryGetBox(out OrientedBox box)
    {
        Transform t = transform;
        box = new OrientedBox(t.TransformPoint(center), t.rotation, Vector3.Scale(AbsScale(t.lossyScale), size) * 0.5f);
        return true;
    }
}
