// Stand-in for UnityEngine.Component: the piece attached to a GameObject, with the component look-ups
// forwarded to its GameObject, and the engine's per-component life-cycle state.
using System;

namespace UnityEngine;

/// <summary>
/// Every lookup and tag access is passed to the owning GameObject, and Behaviour's enabled setter
/// reports each real change to Engine, which decides whether OnEnable or OnDisable is sent.
/// </summary>
public class Component : Object
{
    internal GameObject m_GameObject;

    // Life-cycle bookkeeping kept by UnityEngine.Engine.
    internal bool m_Awoken;
    internal bool m_OnEnableCalled;
    internal bool m_Started;

    public GameObject gameObject => m_GameObject;

    public Transform transform => m_GameObject?.transform;

    public string tag
    {
        get => m_GameObject.tag;
        set => m_GameObject.tag = value;
    }

    public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

    public T GetComponent<T>() => m_GameObject.GetComponent<T>();
    public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
    public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
    public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool m_Enabled = true;

    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled == value) return;
            m_Enabled = value;
            Engine.OnEnabledChanged(this);
        }
    }

    public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
}
