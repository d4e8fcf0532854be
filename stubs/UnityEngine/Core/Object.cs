// Stand-in for UnityEngine.Object: names, instance ids, Unity's null semantics for destroyed objects,
// Destroy/DestroyImmediate, Instantiate, FindObjectOfType(s) and DontDestroyOnLoad.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Object
{
    private static int s_NextInstanceId;

    private int m_InstanceID;
    private string m_Name = "";
    private HideFlags m_HideFlags;
    internal bool m_Destroyed;
    internal bool m_Destroying;

    public Object()
    {
        m_InstanceID = ++s_NextInstanceId;
    }

    public string name
    {
        get => this is Component c && c.m_GameObject != null ? c.m_GameObject.name : m_Name;
        set
        {
            if (this is Component c && c.m_GameObject != null) c.m_GameObject.name = value;
            else m_Name = value ?? "";
        }
    }

    public HideFlags hideFlags
    {
        get => m_HideFlags;
        set => m_HideFlags = value;
    }

    // A shallow copy with fresh engine bookkeeping, used by Instantiate for non-GameObject objects.
    internal Object CloneShallow()
    {
        var copy = (Object)MemberwiseClone();
        copy.m_InstanceID = ++s_NextInstanceId;
        copy.m_Destroyed = false;
        copy.m_Destroying = false;
        return copy;
    }

    public static bool operator ==(Object x, Object y)
    {
        bool xNull = (object)x == null || x.m_Destroyed;
        bool yNull = (object)y == null || y.m_Destroyed;
        if (xNull || yNull) return xNull && yNull;
        return ReferenceEquals(x, y);
    }

    public static bool operator !=(Object x, Object y) => !(x == y);

    public static implicit operator bool(Object exists) => (object)exists != null && !exists.m_Destroyed;

    public override bool Equals(object other)
    {
        if (other is Object o) return this == o;
        return other == null && m_Destroyed;
    }

    public override int GetHashCode() => m_InstanceID;

    public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

    public static void Destroy(Object obj) => Destroy(obj, 0f);

    public static void Destroy(Object obj, float t)
    {
        if ((object)obj == null || obj.m_Destroyed) return;
        Engine.ScheduleDestroy(obj, t);
    }

    public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.m_GameObject;
        if (go == null) return;
        // This stub marks the root even when the target sits lower in a hierarchy, so the whole
        // tree is kept. Unity only logs a warning for a non-root object and does not keep it.
        go.transform.root.gameObject.m_DontDestroyOnLoad = true;
    }

    public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, false, false, default, default);

    public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);

    public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) =>
        Cloner.Clone(original, parent, true, instantiateInWorldSpace, false, default, default);

    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
        Cloner.Clone(original, null, false, true, true, position, rotation);

    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
        Cloner.Clone(original, parent, true, true, true, position, rotation);

    public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        (T)Instantiate((Object)original, parent, worldPositionStays);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        (T)Instantiate((Object)original, position, rotation);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
        (T)Instantiate((Object)original, position, rotation, parent);

    public static T FindObjectOfType<T>() where T : Object => (T)Engine.FindFirst(typeof(T), false);

    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
    {
        List<Object> found = Engine.FindAll(typeof(T), includeInactive);
        var result = new T[found.Count];
        for (int i = 0; i < found.Count; i++) result[i] = (T)found[i];
        return result;
    }
}
