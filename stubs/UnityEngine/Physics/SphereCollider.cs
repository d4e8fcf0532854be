// Stand-in for UnityEngine's SphereCollider: queries treat it as the box around the sphere.
using System;

namespace UnityEngine;

public class SphereCollider : Collider
{
    public Vector3 center { get; set; } = Vector3.zero;

    public float radius { get; set; } = 0.5f;

    internal override bool TryGetBox(out OrientedBox box)
    {
        Transform t = transform;
        Vector3 scale = AbsScale(t.lossyScale);
        float r = Math.Abs(radius) * Math.Max(scale.x, Math.Max(scale.y, scale.z));
        box = new OrientedBox(t.TransformPoint(center), t.rotation, new Vector3(r, r, r));
        return true;
    }
}
