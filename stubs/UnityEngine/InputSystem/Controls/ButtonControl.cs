// Stand-in for the Input System's ButtonControl and KeyControl: a button pressed and released by the host.
namespace UnityEngine.InputSystem.Controls;

public class ButtonControl : InputControl
{
    private FrameEdge pressEdge;

    internal ButtonControl(string name, InputControl parent) : base(name, parent) { }

    public bool isPressed { get; private set; }
    public bool wasPressedThisFrame => pressEdge.IsNow();

    public float ReadValue() => isPressed ? 1f : 0f;

    public override bool IsPressed(float buttonPressPoint = 0f) => isPressed || base.IsPressed(buttonPressPoint);

    // Returns whether the state changed.
    internal bool SetPressed(bool pressed)
    {
        if (pressed == isPressed)
            return false;
        isPressed = pressed;
        if (pressed)
            pressEdge.Mark();
        return true;
    }

    internal void ResetState()
    {
        isPressed = false;
        pressEdge.Clear();
    }
}

public class KeyControl : ButtonControl
{
    internal KeyControl(string name, InputControl parent) : base(name, parent) { }
}
