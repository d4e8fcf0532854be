// Stand-in for the Input System's InputActionAsset: action maps, and actions found by name.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

public class InputActionAsset : ScriptableObject
{
    private readonly List<InputActionMap> mapList = new List<InputActionMap>();

    public IReadOnlyList<InputActionMap> actionMaps => mapList.AsReadOnly();

    public bool enabled
    {
        get
        {
            foreach (InputActionMap m in mapList)
                if (m.enabled)
                    return true;
            return false;
        }
    }

    public InputActionMap AddActionMap(string name)
    {
        if (FindActionMap(name) != null)
            throw new InvalidOperationException($"An action map called '{name}' already exists in the asset");
        var map = new InputActionMap(name) { asset = this };
        mapList.Add(map);
        return map;
    }

    /// <summary>
    /// Maps are matched by name only, ignoring case; the Input System also accepts a map's ID here.
    /// </summary>
    public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
    {
        foreach (InputActionMap m in mapList)
            if (string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase))
                return m;
        if (throwIfNotFound)
            throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{name}'", nameof(nameOrId));
        return null;
    }

    // "Action" searches every map; "Map/Action" one map.
    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
    {
        if (actionNameOrId == null)
            throw new ArgumentNullException(nameof(actionNameOrId));
        InputAction found = null;
        // Action IDs are never looked up here; the Input System also finds an action by its ID.
        int slash = actionNameOrId.IndexOf('/');
        if (slash > 0)
            found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
        else
            foreach (InputActionMap m in mapList)
                if ((found = m.FindAction(actionNameOrId)) != null)
                    break;
        if (found == null && throwIfNotFound)
            throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
        return found;
    }

    public void Enable()
    {
        foreach (InputActionMap m in mapList)
            m.Enable();
    }

    public void Disable()
    {
        foreach (InputActionMap m in mapList)
            m.Disable();
    }
}
