// Stand-in for the Unity player loop: the host-driving frame step (Step/Run/Reset), the registry of live
// objects, the life-cycle messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy)
// called by reflection so Harmony patches on them take effect, coroutines, and deferred destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Objects register themselves as they are made, and each Step runs one frame over those lists:
/// Start for newly runnable components, then Update, due coroutines, LateUpdate, pending destroys,
/// end-of-frame coroutines and pending destroys again. Messages are looked up by name once per type
/// and invoked by reflection. Activation and destruction walk a GameObject's subtree, sending
/// OnDisable before OnDestroy.
/// </summary>
public static class Engine
{
    private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
    private static readonly List<Component> s_Components = new List<Component>();
    private static readonly List<ScriptableObject> s_ScriptableObjects = new List<ScriptableObject>();
    private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
    private static readonly List<KeyValuePair<Object, double>> s_PendingDestroy = new List<KeyValuePair<Object, double>>();
    private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

    // Every exception thrown by a message or a coroutine, in order (each is also printed to Console.Error).
    public static readonly List<Exception> Exceptions = new List<Exception>();

    /// <summary>
    /// Only Update and LateUpdate are sent each frame; unlike Unity there is no FixedUpdate, and
    /// the clock moves by the fixed dt given.
    /// </summary>
    public static void Step(float dt = 1f / 60f)
    {
        Time.Advance(dt);
        RunStarts();
        foreach (Component c in s_Components.ToArray())
        {
            if (c.m_Started && ShouldRun(c)) Send(c, "Update");
        }
        RunCoroutines(false);
        foreach (Component c in s_Components.ToArray())
        {
            if (c.m_Started && ShouldRun(c)) Send(c, "LateUpdate");
        }
        ProcessDestroys();
        RunCoroutines(true);
        ProcessDestroys();
        s_Coroutines.RemoveAll(co => co.m_Done);
    }

    public static void Run(int frames, float dt = 1f / 60f)
    {
        for (int i = 0; i < frames; i++) Step(dt);
    }

    // Destroys every object (DontDestroyOnLoad ones and bundle assets too) and sets the clock back to 0.
    public static void Reset()
    {
        foreach (GameObject go in s_GameObjects.ToArray())
        {
            if (go.transform.m_Parent == null) DestroyNow(go);
        }
        foreach (GameObject go in s_GameObjects.ToArray()) DestroyNow(go);
        foreach (ScriptableObject so in s_ScriptableObjects) so.m_Destroyed = true;
        s_GameObjects.Clear();
        s_Components.Clear();
        s_ScriptableObjects.Clear();
        s_Coroutines.Clear();
        s_PendingDestroy.Clear();
        AssetBundle.UnloadAll();
        Exceptions.Clear();
        Time.Reset();
        Random.Reset();
    }

    // ---- registry ----

    internal static void Register(GameObject go) => s_GameObjects.Add(go);

    internal static void Register(Component c) => s_Components.Add(c);

    internal static void Register(ScriptableObject so) => s_ScriptableObjects.Add(so);

    // The GameObject and all its descendants, depth first, parents before children.
    internal static List<GameObject> Subtree(GameObject root)
    {
        var list = new List<GameObject>();
        AddSubtree(root.transform, list);
        return list;
    }

    private static void AddSubtree(Transform t, List<GameObject> list)
    {
        list.Add(t.m_GameObject);
        foreach (Transform child in t.m_Children) AddSubtree(child, list);
    }

    internal static Object FindFirst(Type type, bool includeInactive)
    {
        List<Object> all = FindAll(type, includeInactive, true);
        return all.Count > 0 ? all[0] : null;
    }

    internal static List<Object> FindAll(Type type, bool includeInactive) => FindAll(type, includeInactive, false);

    /// <summary>
    /// Results come in registration order, so the first match is the oldest live object, while
    /// Unity promises no order.
    /// </summary>
    private static List<Object> FindAll(Type type, bool includeInactive, bool firstOnly)
    {
        var result = new List<Object>();
        if (type == typeof(GameObject))
        {
            foreach (GameObject go in s_GameObjects)
            {
                if (go.m_Destroyed || InAsset(go) || !(includeInactive || go.activeInHierarchy)) continue;
                result.Add(go);
                if (firstOnly) break;
            }
            return result;
        }
        if (typeof(ScriptableObject).IsAssignableFrom(type))
        {
            foreach (ScriptableObject so in s_ScriptableObjects)
            {
                if (so.m_Destroyed || !type.IsInstanceOfType(so)) continue;
                result.Add(so);
                if (firstOnly) break;
            }
            return result;
        }
        foreach (Component c in s_Components)
        {
            if (c.m_Destroyed || !type.IsInstanceOfType(c)) continue;
            GameObject go = c.m_GameObject;
            if (includeInactive ? InAsset(go) : !go.activeInHierarchy) continue;
            result.Add(c);
            if (firstOnly) break;
        }
        return result;
    }

    // Prefab assets from a bundle (and clones still being built) are never part of the scene.
    private static bool InAsset(GameObject go)
    {
        for (Transform t = go.transform; t != null; t = t.m_Parent)
            if (t.m_GameObject.m_IsAsset) return true;
        return false;
    }

    // ---- components and messages ----

    internal static Component CreateComponent(GameObject go, Type type)
    {
        Component c;
        try
        {
            c = (Component)Activator.CreateInstance(type, true);
        }
        catch (TargetInvocationException e)
        {
            ReportException(e.InnerException ?? e);
            return null;
        }
        c.m_GameObject = go;
        go.m_Components.Add(c);
        Register(c);
        return c;
    }

    // AddComponent of a Transform subtype (e.g. RectTransform) replaces the plain Transform in place.
    internal static Transform ReplaceTransform(GameObject go, Type type)
    {
        Transform old = go.transform;
        var t = (Transform)Activator.CreateInstance(type, true);
        t.m_GameObject = go;
        t.m_LocalPosition = old.m_LocalPosition;
        t.m_LocalRotation = old.m_LocalRotation;
        t.m_LocalScale = old.m_LocalScale;
        t.m_Parent = old.m_Parent;
        if (old.m_Parent != null)
        {
            int index = old.m_Parent.m_Children.IndexOf(old);
            old.m_Parent.m_Children[index] = t;
        }
        foreach (Transform child in old.m_Children)
        {
            child.m_Parent = t;
            t.m_Children.Add(child);
        }
        old.m_Children.Clear();
        old.m_Parent = null;
        old.m_Destroyed = true;
        go.m_Components[0] = t;
        int at = s_Components.IndexOf(old);
        if (at >= 0) s_Components[at] = t;
        else Register(t);
        t.m_Awoken = old.m_Awoken;
        t.m_OnEnableCalled = old.m_OnEnableCalled;
        t.m_Started = old.m_Started;
        return t;
    }

    private static bool IsEnabled(Component c) => !(c is Behaviour b) || b.m_Enabled;

    private static bool ShouldRun(Component c) =>
        !c.m_Destroyed && c.m_Awoken && IsEnabled(c) && c.m_GameObject != null && c.m_GameObject.activeInHierarchy;

    private static MethodInfo FindMessage(Type type, string message)
    {
        if (s_Messages.TryGetValue((type, message), out MethodInfo found)) return found;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                            && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
        {
            foreach (MethodInfo m in t.GetMethods(flags))
            {
                if (m.Name == message && m.GetParameters().Length == 0 && !m.IsGenericMethodDefinition && !m.IsAbstract)
                {
                    found = m;
                    break;
                }
            }
            if (found != null) break;
        }
        s_Messages[(type, message)] = found;
        return found;
    }

    // Calls a message through its MethodInfo each time, so a Harmony patch on it runs; an exception is
    // printed as Unity logs it and the caller goes on.
    internal static void Send(Object target, string message)
    {
        MethodInfo m = FindMessage(target.GetType(), message);
        if (m == null) return;
        try
        {
            // The return value is dropped, so a Start declared to return IEnumerator runs none of
            // its body, where Unity starts it as a coroutine.
            m.Invoke(target, null);
        }
        catch (TargetInvocationException e)
        {
            ReportException(e.InnerException ?? e);
        }
    }

    internal static void ReportException(Exception e)
    {
        Exceptions.Add(e);
        Console.Error.WriteLine(e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace);
    }

    internal static void Awake(ScriptableObject so)
    {
        Send(so, "Awake");
        if (!so.m_Destroyed) Send(so, "OnEnable");
    }

    // Awake (once) and OnEnable (when enabled) for a component whose object is active in the hierarchy.
    internal static void Activate(Component c)
    {
        if (c.m_Destroyed || !c.m_GameObject.activeInHierarchy) return;
        if (!c.m_Awoken)
        {
            c.m_Awoken = true;
            Send(c, "Awake");
        }
        if (!c.m_Destroyed && c.m_GameObject.activeInHierarchy && IsEnabled(c) && !c.m_OnEnableCalled)
        {
            c.m_OnEnableCalled = true;
            Send(c, "OnEnable");
        }
    }

    private static void Deactivate(Component c)
    {
        if (c is MonoBehaviour mb) StopAllCoroutines(mb);
        if (!c.m_OnEnableCalled) return;
        c.m_OnEnableCalled = false;
        Send(c, "OnDisable");
    }

    internal static void OnEnabledChanged(Behaviour b)
    {
        if (b.m_Destroyed || b.m_GameObject == null || !b.m_GameObject.activeInHierarchy || !b.m_Awoken) return;
        if (b.m_Enabled && !b.m_OnEnableCalled)
        {
            b.m_OnEnableCalled = true;
            Send(b, "OnEnable");
        }
        else if (!b.m_Enabled && b.m_OnEnableCalled)
        {
            b.m_OnEnableCalled = false;
            Send(b, "OnDisable");
        }
    }

    // Activation changes: take the subtree's activeInHierarchy before a change, then call the messages
    // for the objects whose state the change flipped.
    internal static List<KeyValuePair<GameObject, bool>> CaptureActivation(GameObject root)
    {
        var list = new List<KeyValuePair<GameObject, bool>>();
        foreach (GameObject go in Subtree(root)) list.Add(new KeyValuePair<GameObject, bool>(go, go.activeInHierarchy));
        return list;
    }

    internal static void ApplyActivation(List<KeyValuePair<GameObject, bool>> before)
    {
        foreach (var entry in before)
        {
            GameObject go = entry.Key;
            if (go.m_Destroyed) continue;
            bool now = go.activeInHierarchy;
            if (now == entry.Value) continue;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (now) Activate(c);
                else Deactivate(c);
            }
        }
    }

    private static void RunStarts()
    {
        for (int pass = 0; pass < 100; pass++)
        {
            bool any = false;
            foreach (Component c in s_Components.ToArray())
            {
                if (c.m_Started || !ShouldRun(c)) continue;
                c.m_Started = true;
                any = true;
                Send(c, "Start");
            }
            if (!any) return;
        }
    }

    // ---- coroutines ----

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        var co = new Coroutine(owner, routine);
        s_Coroutines.Add(co);
        co.Advance();
        return co;
    }

    internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine)
    {
        if (routine != null && routine.m_Owner == owner) routine.Stop();
    }

    internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        foreach (Coroutine co in s_Coroutines)
            if (co.m_Owner == owner && co.m_Routine == routine) co.Stop();
    }

    internal static void StopAllCoroutines(MonoBehaviour owner)
    {
        foreach (Coroutine co in s_Coroutines)
            if (ReferenceEquals(co.m_Owner, owner)) co.Stop();
    }

    private static void RunCoroutines(bool endOfFrame)
    {
        foreach (Coroutine co in s_Coroutines.ToArray())
        {
            if (co.m_Done) continue;
            MonoBehaviour owner = co.m_Owner;
            if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
            {
                co.Stop();
                continue;
            }
            if (co.IsDue(endOfFrame)) co.Advance();
        }
    }

    // ---- destruction ----

    internal static void ScheduleDestroy(Object obj, float delay)
    {
        s_PendingDestroy.Add(new KeyValuePair<Object, double>(obj, Time.timeAsDouble + Math.Max(0f, delay)));
    }

    private static void ProcessDestroys()
    {
        if (s_PendingDestroy.Count == 0) return;
        double now = Time.timeAsDouble + 1e-6;
        var due = new List<Object>();
        for (int i = 0; i < s_PendingDestroy.Count; i++)
        {
            if (s_PendingDestroy[i].Value > now) continue;
            due.Add(s_PendingDestroy[i].Key);
            s_PendingDestroy.RemoveAt(i--);
        }
        foreach (Object obj in due) DestroyNow(obj);
    }

    internal static void DestroyNow(Object obj)
    {
        if ((object)obj == null || obj.m_Destroyed || obj.m_Destroying) return;
        switch (obj)
        {
            case GameObject go:
                DestroyGameObject(go);
                break;
            case Transform t:
                if (t.m_GameObject == null || t.m_GameObject.m_Destroying) break;
                Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead ("
                               + t.name + ").");
                break;
            case Component c:
                DestroyComponent(c);
                break;
            default:
                obj.m_Destroyed = true;
                if (obj is ScriptableObject so)
                {
                    Send(so, "OnDisable");
                    Send(so, "OnDestroy");
                    s_ScriptableObjects.Remove(so);
                }
                break;
        }
    }

    private static void DestroyGameObject(GameObject root)
    {
        List<GameObject> all = Subtree(root);
        foreach (GameObject go in all) go.m_Destroying = true;
        foreach (GameObject go in all)
            foreach (Component c in go.m_Components.ToArray())
                Deactivate(c);
        foreach (GameObject go in all)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                c.m_Destroying = true;
                if (c.m_Awoken) Send(c, "OnDestroy");
            }
        }
        root.transform.m_Parent?.m_Children.Remove(root.transform);
        root.transform.m_Parent = null;
        foreach (GameObject go in all)
        {
            foreach (Component c in go.m_Components)
            {
                c.m_Destroyed = true;
                s_Components.Remove(c);
            }
            go.m_Destroyed = true;
            s_GameObjects.Remove(go);
        }
    }

    private static void DestroyComponent(Component c)
    {
        c.m_Destroying = true;
        Deactivate(c);
        if (c.m_Awoken) Send(c, "OnDestroy");
        c.m_Destroyed = true;
        c.m_GameObject?.m_Components.Remove(c);
        s_Components.Remove(c);
    }
}
