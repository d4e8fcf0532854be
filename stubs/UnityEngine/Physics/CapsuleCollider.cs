// Stand-in for UnityEngine's CapsuleCollider: queries treat it as the box around the capsule.
using System;

namespace UnityEngine;

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; } = Vector3.zero;

    public float radius { get; set; } = 0.5f;

    public float height { get; set; } = 2f;

    // The axis the capsule runs along: 0 X, 1 Y, 2 Z.
    public int direction { get; set; } = 1;

    internal override bool TryGetBox(out OrientedBox box)
    {
        Transform t = transform;
        Vector3 scale = AbsScale(t.lossyScale);
        float along = direction == 0 ? scale.x : direction == 2 ? scale.z : scale.y;
        float across = direction == 0 ? Math.Max(scale.y, scale.z)
            : direction == 2 ? Math.Max(scale.x, scale.y)
            : Math.Max(scale.x, scale.z);
        float r = Math.Abs(radius) * across;
        float half = Math.Max(Math.Abs(height) * 0.5f * along, r);
        Vector3 halfSize = direction == 0 ? new Vector3(half, r, r)
            : direction == 2 ? new Vector3(r, r, half)
            : new Vector3(r, half, r);
        box = new OrientedBox(t.TransformPoint(center), t.rotation, halfSize);
        return true;
    }
}
