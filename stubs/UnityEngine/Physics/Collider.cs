// Stand-in for UnityEngine's Collider: the base of every collider; queries see it as an oriented box.
using System;

namespace UnityEngine;

public class Collider : Component
{
    public bool enabled { get; set; } = true;

    public bool isTrigger { get; set; }

    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

    // The world axis-aligned box around the collider.
    public Bounds bounds => TryGetBox(out OrientedBox box) ? box.WorldBounds() : new Bounds(transform.position, Vector3.zero);

    // The nearest point on the collider; the position itself when it lies inside.
    public Vector3 ClosestPoint(Vector3 position) => TryGetBox(out OrientedBox box) ? box.ClosestPoint(position) : position;

    // A ray against this collider alone; a ray starting inside it does not hit it.
    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        if (!IsLive || !TryGetBox(out OrientedBox box))
        {
            return false;
        }
        return Physics.RayHit(this, box, ray.origin, ray.direction, maxDistance, out hitInfo);
    }

    // Enabled, on an active object and not destroyed.
    internal bool IsLive => this != null && enabled && gameObject.activeInHierarchy;

    // The box the queries use; false for shapes the stand-in does not model.
    internal virtual bool TryGetBox(out OrientedBox box)
    {
        box = default;
        return false;
    }

    internal static Vector3 AbsScale(Vector3 scale) => new Vector3(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z));
}
