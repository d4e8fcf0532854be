// Stand-in for the game's own input actions asset (Lethal Company's player actions and their default keys).
namespace UnityEngine.InputSystem;

internal static class GameActions
{
    private const string Kbm = "Keyboard&Mouse";
    private const string Pad = "Gamepad";

    internal static InputActionAsset Build()
    {
        InputActionAsset asset = ScriptableObject.CreateInstance<InputActionAsset>();
        asset.name = "InputActions";
        InputActionMap map = asset.AddActionMap("Movement");

        InputAction move = map.AddAction("Move", InputActionType.Value, expectedControlLayout: "Vector2");
        move.AddCompositeBinding("2DVector", Kbm,
            ("up", "<Keyboard>/w"), ("down", "<Keyboard>/s"), ("left", "<Keyboard>/a"), ("right", "<Keyboard>/d"));
        move.AddBinding("<Gamepad>/leftStick", groups: Pad);

        Both(map.AddAction("Look", InputActionType.Value, expectedControlLayout: "Vector2"), "<Mouse>/delta", "<Gamepad>/rightStick");
        Button(map, "Jump", "<Keyboard>/space", "<Gamepad>/buttonSouth");
        Button(map, "Sprint", "<Keyboard>/leftShift", "<Gamepad>/leftStickPress");
        Button(map, "Crouch", "<Keyboard>/leftCtrl", "<Gamepad>/buttonEast");
        Button(map, "Interact", "<Keyboard>/e", "<Gamepad>/buttonWest");
        Button(map, "ActivateItem", "<Mouse>/leftButton", "<Gamepad>/rightTrigger");
        Button(map, "PingScan", "<Mouse>/rightButton", "<Gamepad>/leftTrigger");
        Button(map, "ItemSecondaryUse", "<Keyboard>/q", "<Gamepad>/leftShoulder");
        Button(map, "ItemTertiaryUse", "<Keyboard>/e", "<Gamepad>/rightShoulder");

        InputAction qe = map.AddAction("QEItemInteract", InputActionType.Value, expectedControlLayout: "Axis");
        qe.AddCompositeBinding("1DAxis", Kbm, ("negative", "<Keyboard>/q"), ("positive", "<Keyboard>/e"));
        qe.AddCompositeBinding("1DAxis", Pad, ("negative", "<Gamepad>/leftShoulder"), ("positive", "<Gamepad>/rightShoulder"));

        Button(map, "ReloadBatteries", "<Keyboard>/r", "<Gamepad>/buttonNorth");
        Button(map, "Discard", "<Keyboard>/g", "<Gamepad>/dpad/down");
        Button(map, "InspectItem", "<Keyboard>/z", "<Gamepad>/dpad/up");
        Button(map, "UseUtilitySlot", "<Keyboard>/x", "<Gamepad>/select");
        Button(map, "Emote1", "<Keyboard>/1", "<Gamepad>/dpad/left");
        Button(map, "Emote2", "<Keyboard>/2", "<Gamepad>/dpad/right");
        Button(map, "BuildMode", "<Keyboard>/b", "<Gamepad>/rightStickPress");
        Button(map, "OpenMenu", "<Keyboard>/escape", "<Gamepad>/start");
        Both(map.AddAction("SwitchItem", InputActionType.Value, expectedControlLayout: "Axis"), "<Mouse>/scroll/y", "<Gamepad>/dpad/x");
        return asset;
    }

    private static void Button(InputActionMap map, string name, string kbm, string pad) =>
        Both(map.AddAction(name, InputActionType.Button), kbm, pad);

    private static void Both(InputAction action, string kbm, string pad)
    {
        action.AddBinding(kbm, groups: Kbm);
        action.AddBinding(pad, groups: Pad);
    }
}
