// Stand-in for the Input System's InputActionType and InputActionPhase.
namespace UnityEngine.InputSystem;

public enum InputActionType
{
    Value,
    Button,
    PassThrough,
}

public enum InputActionPhase
{
    Disabled,
    Waiting,
    Started,
    Performed,
    Canceled,
}
