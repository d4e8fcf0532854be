// Stand-in for the Input System's InputSystem: the devices, the game's own actions asset, and the
// host-driving Press/Release of a control path (e.g. "<Keyboard>/q") that the tests use.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem;

public static class InputSystem
{
    internal static readonly Keyboard keyboard = new Keyboard();
    internal static readonly Mouse mouse = new Mouse();
    internal static readonly Gamepad gamepad = new Gamepad();

    private static readonly List<InputAction> allActions = new List<InputAction>();
    private static InputActionAsset gameActions;

    // The game's actions (ActivateItem, PingScan, Interact, ...), enabled. Built again after the
    // engine destroyed it (Engine.Reset) or after Reset().
    public static InputActionAsset actions
    {
        get
        {
            if (ReferenceEquals(gameActions, null) || gameActions == null)
            {
                gameActions?.Disable();
                gameActions = GameActions.Build();
                gameActions.Enable();
            }
            return gameActions;
        }
        set => gameActions = value;
    }

    // Host: press the control at the path; every enabled action bound to it reacts.
    public static void Press(string controlPath) => Set(controlPath, true);

    // Host: release the control at the path.
    public static void Release(string controlPath) => Set(controlPath, false);

    // Host: release every control without callbacks, forget press edges, and build the game's
    // actions anew on next use (the old asset is disabled).
    public static void Reset()
    {
        foreach (InputDevice device in new InputDevice[] { keyboard, mouse, gamepad })
            ResetControls(device);
        foreach (InputAction a in allActions)
            a.ResetState();
        if (!ReferenceEquals(gameActions, null))
            gameActions.Disable();
        gameActions = null;
    }

    internal static void Register(InputAction action) => allActions.Add(action);

    internal static InputDevice Device(string layout)
    {
        if (string.Equals(layout, "Keyboard", StringComparison.OrdinalIgnoreCase)) return keyboard;
        if (string.Equals(layout, "Mouse", StringComparison.OrdinalIgnoreCase)) return mouse;
        if (string.Equals(layout, "Gamepad", StringComparison.OrdinalIgnoreCase)) return gamepad;
        return null;
    }

    private static void Set(string controlPath, bool pressed)
    {
        if (!(InputControlPath.Resolve(controlPath) is ButtonControl button))
            throw new ArgumentException($"No button control at '{controlPath}'", nameof(controlPath));
        if (!button.SetPressed(pressed))
            return;
        foreach (InputAction action in allActions.ToArray())
        {
            if (!action.enabled || !action.Binds(button))
                continue;
            if (pressed)
                action.OnPress(button);
            else
                action.OnRelease(button);
        }
    }

    private static void ResetControls(InputControl control)
    {
        if (control is ButtonControl button)
            button.ResetState();
        foreach (InputControl child in control.children)
            ResetControls(child);
    }
}
