// Stand-in for UnityEngine's Physics: real queries against the live colliders, each seen as an oriented box.
using System.Collections.Generic;

namespace UnityEngine;

public static class Physics
{
    public const int DefaultRaycastLayers = -5;
    public const int AllLayers = -1;

    private const float Infinity = float.PositiveInfinity;

    public static bool queriesHitTriggers { get; set; } = true;

    // Queries read the transforms as they are, so there is nothing to sync.
    public static void SyncTransforms()
    {
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        return Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        bool found = false;
        foreach (RaycastHit hit in RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
        {
            if (!found || hit.distance < hitInfo.distance)
            {
                hitInfo = hit;
                found = true;
            }
        }
        return found;
    }

    public static bool Raycast(Ray ray, float maxDistance = Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        return Raycast(ray.origin, ray.direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
    }

    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    }

    // Every hit, nearest first.
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        List<RaycastHit> hits = RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        // Sorting by distance goes beyond Unity, which returns RaycastAll hits in no guaranteed
        // order.
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits.ToArray();
    }

    public static bool Linecast(Vector3 start, Vector3 end,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        return Linecast(start, end, out RaycastHit _, layerMask, queryTriggerInteraction);
    }

    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Vector3 segment = end - start;
        return Raycast(start, segment, out hitInfo, segment.magnitude, layerMask, queryTriggerInteraction);
    }

    // A sphere swept along the ray, nearest first. A collider the sphere already overlaps at the
    // start is hit at distance 0 with a zero point and the reversed direction as normal, as in Unity.
    // The sweep meets each box inflated by the radius, a little generous around edges and corners.
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        List<RaycastHit> hits = new List<RaycastHit>();
        if (direction.sqrMagnitude < 1e-12f || maxDistance < 0f)
        {
            return hits.ToArray();
        }
        Vector3 dir = direction.normalized;
        foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
        {
            if (!collider.TryGetBox(out OrientedBox box))
            {
                continue;
            }
            Vector3 nearest = box.ClosestPoint(origin);
            if ((nearest - origin).sqrMagnitude <= radius * radius)
            {
                hits.Add(new RaycastHit { collider = collider, distance = 0f, point = Vector3.zero, normal = -dir });
                continue;
            }
            if (!box.Inflated(radius).IntersectRay(origin, dir, out float enter, out float _, out Vector3 normal)
                || enter > maxDistance)
            {
                continue;
            }
            if (enter <= 0f)
            {
                // Inside the inflated corner of the box but clear of the box itself.
                enter = 0f;
                normal = (origin - nearest).normalized;
            }
            Vector3 centre = origin + dir * enter;
            hits.Add(new RaycastHit { collider = collider, distance = enter, point = box.ClosestPoint(centre), normal = normal });
        }
        // Sorted nearest first here, while Unity's SphereCastAll makes no promise about the order
        // of its hits.
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits.ToArray();
    }

    public static Collider[] OverlapSphere(Vector3 position, float radius,
        int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        List<Collider> found = new List<Collider>();
        foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
        {
            if (collider.TryGetBox(out OrientedBox box) && (box.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
            {
                found.Add(collider);
            }
        }
        return found.ToArray();
    }

    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
        int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        OrientedBox query = new OrientedBox(center, orientation, halfExtents);
        List<Collider> found = new List<Collider>();
        foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
        {
            if (collider.TryGetBox(out OrientedBox box) && query.Overlaps(box))
            {
                found.Add(collider);
            }
        }
        return found.ToArray();
    }

    public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
        int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        return OverlapBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Length > 0;
    }

    // One ray against one box: the entry point, distance and face normal. A ray starting inside
    // the box does not hit it, as in Unity.
    internal static bool RayHit(Collider collider, OrientedBox box, Vector3 origin, Vector3 direction, float maxDistance,
        out RaycastHit hit)
    {
        hit = default;
        if (direction.sqrMagnitude < 1e-12f)
        {
            return false;
        }
        Vector3 dir = direction.normalized;
        if (!box.IntersectRay(origin, dir, out float enter, out float _, out Vector3 normal) || enter < 0f || enter > maxDistance)
        {
            return false;
        }
        hit = new RaycastHit { collider = collider, distance = enter, point = origin + dir * enter, normal = normal };
        return true;
    }

    private static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        List<RaycastHit> hits = new List<RaycastHit>();
        foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
        {
            if (collider.TryGetBox(out OrientedBox box) && RayHit(collider, box, origin, direction, maxDistance, out RaycastHit hit))
            {
                hits.Add(hit);
            }
        }
        return hits;
    }

    // The colliders a query sees: live, on a layer in the mask, and triggers only when asked for.
    private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
            || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        foreach (Collider collider in Object.FindObjectsOfType<Collider>())
        {
            if (!collider.IsLive
                || (layerMask & (1 << collider.gameObject.layer)) == 0
                || (collider.isTrigger && !triggers))
            {
                continue;
            }
            yield return collider;
        }
    }
}
