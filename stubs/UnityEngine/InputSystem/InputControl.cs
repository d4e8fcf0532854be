// Stand-in for the Input System's InputControl: a named control on a device, found by path.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

public class InputControl
{
    private readonly List<InputControl> childList = new List<InputControl>();

    internal InputControl(string name, InputControl parent)
    {
        this.name = name;
        this.parent = parent;
    }

    public string name { get; }
    public InputControl parent { get; }
    public InputDevice device => this as InputDevice ?? parent?.device;
    public IReadOnlyList<InputControl> children => childList;

    public string path => parent == null ? "/" + name : parent.path + "/" + name;

    /// <summary>
    /// The base counts as pressed when any child is pressed; the Input System's IsPressed instead
    /// compares this control's own actuation with the press point.
    /// </summary>
    public virtual bool IsPressed(float buttonPressPoint = 0f)
    {
        foreach (InputControl child in children)
            if (child.IsPressed(buttonPressPoint))
                return true;
        return false;
    }

    // "a/b" below this control; made on first use, so any key name works.
    public InputControl this[string path] => Find(path, create: true);

    internal InputControl Find(string relativePath, bool create)
    {
        InputControl at = this;
        foreach (string part in relativePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            InputControl next = null;
            foreach (InputControl child in at.children)
                if (string.Equals(child.name, part, StringComparison.OrdinalIgnoreCase))
                {
                    next = child;
                    break;
                }
            if (next == null)
            {
                if (!create)
                    return null;
                next = at.MakeChild(part);
                at.childList.Add(next);
            }
            at = next;
        }
        return at;
    }

    protected virtual InputControl MakeChild(string childName) => new Controls.ButtonControl(childName, this);

    public override string ToString() => path;
}
