// Stand-in for UnityEngine.GameObject: a named, tagged, layered holder of components in a Transform
// hierarchy, with activation (SetActive/activeSelf/activeInHierarchy) and AddComponent driving the
// engine's Awake/OnEnable/OnDisable, and CreatePrimitive.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> m_Components = new List<Component>();
    internal bool m_ActiveSelf = true;
    // A prefab asset (from an AssetBundle) or a clone still being built: never active in the hierarchy.
    internal bool m_IsAsset;
    internal bool m_DontDestroyOnLoad;
    private string m_Tag = "Untagged";
    private int m_Layer;

    public GameObject() : this("New Game Object")
    {
    }

    public GameObject(string name)
    {
        this.name = name;
        var t = new Transform();
        t.m_GameObject = this;
        m_Components.Add(t);
        Engine.Register(this);
        Engine.Register(t);
    }

    public GameObject(string name, params Type[] components) : this(name)
    {
        if (components == null) return;
        foreach (Type type in components) AddComponent(type);
    }

    public Transform transform => (Transform)m_Components[0];

    public GameObject gameObject => this;

    /// <summary>
    /// This stub stores any string as the tag and turns null into Untagged. Unity throws when the
    /// tag is not defined in the project's tag list.
    /// </summary>
    public string tag
    {
        get => m_Tag;
        set => m_Tag = value ?? "Untagged";
    }

    public int layer
    {
        get => m_Layer;
        set
        {
            if (value < 0 || value > 31)
            {
                Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                return;
            }
            m_Layer = value;
        }
    }

    /// <summary>
    /// This stub only compares the strings. Unity's CompareTag also logs an error when the tag is
    /// not defined.
    /// </summary>
    public bool CompareTag(string tag) => m_Tag == tag;

    public bool activeSelf => m_ActiveSelf;

    public bool activeInHierarchy
    {
        get
        {
            if (m_Destroyed || !m_ActiveSelf || m_IsAsset) return false;
            Transform parent = transform.m_Parent;
            return parent == null || parent.m_GameObject.activeInHierarchy;
        }
    }

    public void SetActive(bool value)
    {
        if (m_ActiveSelf == value || m_Destroyed) return;
        var before = Engine.CaptureActivation(this);
        m_ActiveSelf = value;
        Engine.ApplyActivation(before);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
        {
            Debug.LogError("AddComponent asking for invalid type " + componentType);
            return null;
        }
        if (m_Destroyed) return null;

        if (typeof(Transform).IsAssignableFrom(componentType))
        {
            if (componentType.IsInstanceOfType(transform)) return transform;
            return Engine.ReplaceTransform(this, componentType);
        }

        foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
        {
            foreach (Type needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
            {
                if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            }
        }

        Component c = Engine.CreateComponent(this, componentType);
        if (c == null) return null;
        if (activeInHierarchy) Engine.Activate(c);
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (Component c in m_Components)
            if (c is T t) return t;
        return default;
    }

    public Component GetComponent(Type type)
    {
        foreach (Component c in m_Components)
            if (type.IsInstanceOfType(c)) return c;
        return null;
    }

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }

    public T[] GetComponents<T>()
    {
        var list = new List<T>();
        foreach (Component c in m_Components)
            if (c is T t) list.Add(t);
        return list.ToArray();
    }

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

    public T GetComponentInChildren<T>(bool includeInactive)
    {
        foreach (GameObject go in Engine.Subtree(this))
        {
            if (!includeInactive && !go.activeInHierarchy) continue;
            T found = go.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }

    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var list = new List<T>();
        foreach (GameObject go in Engine.Subtree(this))
        {
            if (!includeInactive && !go.activeInHierarchy) continue;
            foreach (Component c in go.m_Components)
                if (c is T t) list.Add(t);
        }
        return list.ToArray();
    }

    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (Transform t = transform; t != null; t = t.m_Parent)
        {
            if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
            T found = t.m_GameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }

    // Primitives carry the components Unity gives them; the collider and mesh types belong to the
    // physics and rendering stand-ins.
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        // This stub assigns no mesh to the MeshFilter and no material to the renderer. Unity fills
        // them with its built-in mesh for the primitive and its default material.
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>();
        switch (type)
        {
            case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
            case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
            case PrimitiveType.Capsule:
            case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
            default: go.AddComponent<MeshCollider>(); break;
        }
        return go;
    }
}
