// Stand-in for the Input System's InputActionMap: a named set of actions enabled together.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

public class InputActionMap
{
    private readonly List<InputAction> actionList = new List<InputAction>();

    public InputActionMap(string name = null)
    {
        this.name = name;
    }

    public string name { get; }
    public InputActionAsset asset { get; internal set; }
    public IReadOnlyList<InputAction> actions => actionList.AsReadOnly();

    public bool enabled
    {
        get
        {
            foreach (InputAction a in actionList)
                if (a.enabled)
                    return true;
            return false;
        }
    }

    public InputAction AddAction(string name, InputActionType type = default, string binding = null,
        string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("Action must have name", nameof(name));
        if (FindAction(name) != null)
            throw new InvalidOperationException($"Cannot add action with duplicate name '{name}' to set '{this.name}'");
        var action = new InputAction(name, type, null, interactions, processors, expectedControlLayout);
        if (binding != null)
            action.AddBinding(binding, groups: groups);
        action.actionMap = this;
        actionList.Add(action);
        return action;
    }

    /// <summary>
    /// Actions are matched by name only, ignoring case; the Input System also accepts an action's
    /// ID here.
    /// </summary>
    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
    {
        foreach (InputAction a in actionList)
            if (string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase))
                return a;
        if (throwIfNotFound)
            throw new ArgumentException($"No action '{actionNameOrId}' in '{this}'", nameof(actionNameOrId));
        return null;
    }

    public void Enable()
    {
        foreach (InputAction a in actionList)
            a.Enable();
    }

    public void Disable()
    {
        foreach (InputAction a in actionList)
            a.Disable();
    }

    public override string ToString() => (asset != null ? asset.name + ":" : "") + name;
}
