// Stand-in helper (no Unity counterpart): the oriented box every physics query of the stand-in runs against.
using System;

namespace UnityEngine;

internal struct OrientedBox
{
    public Vector3 Center;
    public Vector3 AxisX;
    public Vector3 AxisY;
    public Vector3 AxisZ;
    // Half sizes along the three axes, never negative.
    public Vector3 Half;

    public OrientedBox(Vector3 center, Quaternion rotation, Vector3 half)
    {
        Center = center;
        AxisX = rotation * Vector3.right;
        AxisY = rotation * Vector3.up;
        AxisZ = rotation * Vector3.forward;
        Half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
    }

    public Vector3 Axis(int i) => i == 0 ? AxisX : i == 1 ? AxisY : AxisZ;

    public static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

    public OrientedBox Inflated(float amount)
    {
        OrientedBox box = this;
        box.Half = new Vector3(Half.x + amount, Half.y + amount, Half.z + amount);
        return box;
    }

    public Vector3 ToLocal(Vector3 point)
    {
        Vector3 offset = point - Center;
        return new Vector3(Vector3.Dot(offset, AxisX), Vector3.Dot(offset, AxisY), Vector3.Dot(offset, AxisZ));
    }

    public Vector3 ToWorld(Vector3 local) => Center + AxisX * local.x + AxisY * local.y + AxisZ * local.z;

    public bool Contains(Vector3 point)
    {
        Vector3 local = ToLocal(point);
        return Math.Abs(local.x) <= Half.x && Math.Abs(local.y) <= Half.y && Math.Abs(local.z) <= Half.z;
    }

    // The point itself when inside, else the nearest point on the surface.
    public Vector3 ClosestPoint(Vector3 point)
    {
        Vector3 local = ToLocal(point);
        if (Math.Abs(local.x) <= Half.x && Math.Abs(local.y) <= Half.y && Math.Abs(local.z) <= Half.z)
        {
            return point;
        }
        return ToWorld(new Vector3(
            Math.Min(Math.Max(local.x, -Half.x), Half.x),
            Math.Min(Math.Max(local.y, -Half.y), Half.y),
            Math.Min(Math.Max(local.z, -Half.z), Half.z)));
    }

    // The world axis-aligned box around this one.
    public Bounds WorldBounds()
    {
        Vector3 extents = new Vector3(
            Math.Abs(AxisX.x) * Half.x + Math.Abs(AxisY.x) * Half.y + Math.Abs(AxisZ.x) * Half.z,
            Math.Abs(AxisX.y) * Half.x + Math.Abs(AxisY.y) * Half.y + Math.Abs(AxisZ.y) * Half.z,
            Math.Abs(AxisX.z) * Half.x + Math.Abs(AxisY.z) * Half.y + Math.Abs(AxisZ.z) * Half.z);
        return new Bounds(Center, extents * 2f);
    }

    // Slab test of the line origin + t * direction. Gives the entry and exit parameters and the
    // outward normal of the face entered; false when the line misses or the box lies wholly behind.
    public bool IntersectRay(Vector3 origin, Vector3 direction, out float enter, out float exit, out Vector3 normal)
    {
        enter = float.NegativeInfinity;
        exit = float.PositiveInfinity;
        normal = Vector3.zero;
        Vector3 localOrigin = ToLocal(origin);
        Vector3 localDirection = new Vector3(
            Vector3.Dot(direction, AxisX), Vector3.Dot(direction, AxisY), Vector3.Dot(direction, AxisZ));
        for (int i = 0; i < 3; i++)
        {
            float o = Get(localOrigin, i);
            float d = Get(localDirection, i);
            float h = Get(Half, i);
            if (Math.Abs(d) < 1e-9f)
            {
                if (o < -h || o > h)
                {
                    return false;
                }
                continue;
            }
            float t1 = (-h - o) / d;
            float t2 = (h - o) / d;
            float near = Math.Min(t1, t2);
            float far = Math.Max(t1, t2);
            if (near > enter)
            {
                enter = near;
                normal = d > 0f ? -Axis(i) : Axis(i);
            }
            if (far < exit)
            {
                exit = far;
            }
            if (enter > exit)
            {
                return false;
            }
        }
        return exit >= 0f;
    }

    // Separating axis test between two oriented boxes; touching counts as overlapping.
    public bool Overlaps(OrientedBox other)
    {
        Vector3 between = other.Center - Center;
        for (int i = 0; i < 3; i++)
        {
            if (Separates(Axis(i), other, between) || Separates(other.Axis(i), other, between))
            {
                return false;
            }
        }
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                Vector3 axis = Vector3.Cross(Axis(i), other.Axis(j));
                // Parallel edges give no axis of their own; the face axes already cover them.
                if (axis.sqrMagnitude > 1e-8f && Separates(axis, other, between))
                {
                    return false;
                }
            }
        }
        return true;
    }

    private bool Separates(Vector3 axis, OrientedBox other, Vector3 between)
    {
        float mine = Radius(axis);
        float theirs = other.Radius(axis);
        return Math.Abs(Vector3.Dot(between, axis)) > mine + theirs + 1e-6f * (mine + theirs);
    }

    private float Radius(Vector3 axis) =>
        Math.Abs(Vector3.Dot(AxisX, axis)) * Half.x
        + Math.Abs(Vector3.Dot(AxisY, axis)) * Half.y
        + Math.Abs(Vector3.Dot(AxisZ, axis)) * Half.z;
}
