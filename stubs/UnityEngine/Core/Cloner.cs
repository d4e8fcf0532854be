// Stand-in for Unity's Instantiate: clones a GameObject hierarchy with its components (fields copied by
// reflection, references into the cloned hierarchy pointed at the clones), or any other Object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

/// <summary>
/// Clone works on the whole hierarchy of the GameObject the original belongs to. CloneHierarchy
/// builds the copies and records every original-to-copy pair in an identity map. CopyFields then
/// fills each copied component, and Remap points references found in the map at their copies, so
/// the result is the copy of the original itself, whether a GameObject or a component. The root
/// stays marked as an asset while it is built, and its activation messages run only once it is
/// placed.
/// </summary>
internal static class Cloner
{
    private sealed class IdentityComparer : IEqualityComparer<Object>
    {
        public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
        public int GetHashCode(Object o) => RuntimeHelpers.GetHashCode(o);
    }

    private static readonly Type[] EngineTypes =
    {
        typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(GameObject),
        typeof(Transform), typeof(ScriptableObject),
    };

    internal static Object Clone(Object original, Transform parent, bool hasParent, bool worldStays, bool hasPose,
        Vector3 position, Quaternion rotation)
    {
        if ((object)original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null (destroyed).");
        if (hasParent && parent == null) hasParent = false;

        GameObject rootOriginal = original as GameObject ?? (original as Component)?.m_GameObject;
        if (rootOriginal == null) return CloneObject(original);

        var map = new Dictionary<Object, Object>(new IdentityComparer());
        GameObject rootClone = CloneHierarchy(rootOriginal, map);
        // Being built: kept out of the running scene until every component is in place.
        rootClone.m_IsAsset = true;
        foreach (var pair in map)
        {
            if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
        }

        rootClone.name = rootOriginal.name + "(Clone)";
        Transform src = rootOriginal.transform, dst = rootClone.transform;
        if (hasParent)
        {
            dst.m_Parent = parent;
            parent.m_Children.Add(dst);
        }
        if (hasPose)
        {
            dst.position = position;
            dst.rotation = rotation;
            dst.localScale = src.localScale;
        }
        else if (hasParent && !worldStays)
        {
            dst.localPosition = src.localPosition;
            dst.localRotation = src.localRotation;
            dst.localScale = src.localScale;
        }
        else
        {
            dst.position = src.position;
            dst.rotation = src.rotation;
            Vector3 world = src.lossyScale;
            Vector3 parentScale = hasParent ? parent.lossyScale : Vector3.one;
            dst.localScale = new Vector3(
                parentScale.x != 0f ? world.x / parentScale.x : 0f,
                parentScale.y != 0f ? world.y / parentScale.y : 0f,
                parentScale.z != 0f ? world.z / parentScale.z : 0f);
        }

        var before = Engine.CaptureActivation(rootClone);
        rootClone.m_IsAsset = false;
        Engine.ApplyActivation(before);
        return map[original];
    }

    private static GameObject CloneHierarchy(GameObject original, Dictionary<Object, Object> map)
    {
        var clone = new GameObject(original.name);
        clone.m_IsAsset = true;
        clone.m_ActiveSelf = original.m_ActiveSelf;
        clone.layer = original.layer;
        clone.tag = original.tag;
        clone.hideFlags = original.hideFlags;
        map[original] = clone;

        Transform from = original.transform;
        Transform to = from.GetType() == typeof(Transform) ? clone.transform : Engine.ReplaceTransform(clone, from.GetType());
        to.m_LocalPosition = from.m_LocalPosition;
        to.m_LocalRotation = from.m_LocalRotation;
        to.m_LocalScale = from.m_LocalScale;
        map[from] = to;

        foreach (Component c in original.m_Components)
        {
            if (c is Transform || c.m_Destroyed) continue;
            Component copy = Engine.CreateComponent(clone, c.GetType());
            if (copy == null) continue;
            if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
            map[c] = copy;
        }

        foreach (Transform child in from.m_Children)
        {
            GameObject childClone = CloneHierarchy(child.m_GameObject, map);
            childClone.m_IsAsset = false;
            childClone.transform.m_Parent = to;
            to.m_Children.Add(childClone.transform);
        }
        return clone;
    }

    // A non-GameObject object (a ScriptableObject, a material...): a copy of its fields, with arrays
    // and lists in new containers.
    private static Object CloneObject(Object original)
    {
        Object copy = original.CloneShallow();
        copy.name = original.name + "(Clone)";
        for (Type t = original.GetType(); t != null && Array.IndexOf(EngineTypes, t) < 0; t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object value = f.GetValue(original);
                if (value is Array || IsList(value)) f.SetValue(copy, Remap(value, null, 0));
            }
        }
        if (copy is ScriptableObject so) Engine.Register(so);
        return copy;
    }

    // Every instance field below the engine's own types, except [NonSerialized] ones, delegates (events
    // stay as the clone's constructor left them) and collections other than arrays and List<T>, which
    // Unity does not serialize either (a Dictionary field is the clone's own, not shared).
    private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        for (Type t = from.GetType(); t != null && Array.IndexOf(EngineTypes, t) < 0; t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Private fields without [SerializeField] are copied here as well, where Unity's
                // Instantiate leaves them at the values the clone's constructor gave.
                if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                object value = f.GetValue(from);
                if (IsOtherCollection(value)) continue;
                f.SetValue(to, Remap(value, map, 0));
            }
        }
    }

    private static bool IsList(object value) =>
        value != null && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>);

    private static bool IsOtherCollection(object value) =>
        value is IEnumerable && !(value is Object) && !(value is string) && !(value is Array) && !IsList(value);

    // A [Serializable] plain class of the game or a plug-in is copied by value, as Unity serializes it.
    private static bool IsSerializableClass(Type type) =>
        type.IsClass && type.IsSerializable && !typeof(Delegate).IsAssignableFrom(type) && type.Assembly != typeof(object).Assembly
        && !(type.Namespace ?? "").StartsWith("System");

    private static readonly MethodInfo MemberwiseCloneMethod =
        typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    private static object Remap(object value, Dictionary<Object, Object> map, int depth)
    {
        switch (value)
        {
            case null:
                return null;
            case Object o:
                return map != null && map.TryGetValue(o, out Object clone) ? clone : o;
            case Array array:
            {
                var copy = (Array)array.Clone();
                if (array.Rank == 1 && !array.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map, depth + 1), i);
                }
                return copy;
            }
            default:
                if (IsList(value))
                {
                    var list = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in (IList)value) list.Add(Remap(item, map, depth + 1));
                    return list;
                }
                if (depth < 10 && IsSerializableClass(value.GetType()) && !IsOtherCollection(value))
                {
                    object copy = MemberwiseCloneMethod.Invoke(value, null);
                    for (Type t = value.GetType(); t != null && t != typeof(object); t = t.BaseType)
                    {
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (f.FieldType.IsValueType || f.IsNotSerialized) continue;
                            object inner = f.GetValue(value);
                            if (inner != null && !(inner is string) && !(inner is Delegate)) f.SetValue(copy, Remap(inner, map, depth + 1));
                        }
                    }
                    return copy;
                }
                return value;
        }
    }
}
