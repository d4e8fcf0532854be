// Stand-in for the Input System's devices: InputDevice, Keyboard, Mouse and Gamepad (one of each, always present).
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem;

public class InputDevice : InputControl
{
    internal InputDevice(string name) : base(name, null) { }

    public string layout => name;

    internal ButtonControl Button(string relativePath) => (ButtonControl)Find(relativePath, create: true);
}

public class Keyboard : InputDevice
{
    internal Keyboard() : base("Keyboard") { }

    public static Keyboard current => InputSystem.keyboard;

    /// <summary>
    /// Any key name asked for becomes a new KeyControl, while Unity's keyboard has a fixed set of
    /// keys from its layout.
    /// </summary>
    protected override InputControl MakeChild(string childName) => new KeyControl(childName, this);
}

public class Mouse : InputDevice
{
    internal Mouse() : base("Mouse") { }

    public static Mouse current => InputSystem.mouse;

    public ButtonControl leftButton => Button("leftButton");
    public ButtonControl rightButton => Button("rightButton");
    public ButtonControl middleButton => Button("middleButton");
    public ButtonControl backButton => Button("backButton");
    public ButtonControl forwardButton => Button("forwardButton");
}

public class Gamepad : InputDevice
{
    internal Gamepad() : base("Gamepad") { }

    public static Gamepad current => InputSystem.gamepad;

    public ButtonControl buttonSouth => Button("buttonSouth");
    public ButtonControl buttonWest => Button("buttonWest");
    public ButtonControl buttonNorth => Button("buttonNorth");
    public ButtonControl buttonEast => Button("buttonEast");
    public ButtonControl leftTrigger => Button("leftTrigger");
    public ButtonControl rightTrigger => Button("rightTrigger");
    public ButtonControl leftShoulder => Button("leftShoulder");
    public ButtonControl rightShoulder => Button("rightShoulder");
}
