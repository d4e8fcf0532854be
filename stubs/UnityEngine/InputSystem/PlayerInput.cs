// Stand-in for the Input System's PlayerInput component: holds the actions asset a player uses.
namespace UnityEngine.InputSystem;

public class PlayerInput : MonoBehaviour
{
    private InputActionAsset assigned;

    // The game's own asset (InputSystem.actions) unless another one is assigned.
    public InputActionAsset actions
    {
        get => assigned != null ? assigned : InputSystem.actions;
        set => assigned = value;
    }
}
