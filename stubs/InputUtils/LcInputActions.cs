// Stand-in for LethalCompany InputUtils' LcInputActions: a base class whose constructor makes one
// enabled InputAction for each [InputAction] property of the derived class, in one asset.
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api;

public abstract class LcInputActions
{
    protected LcInputActions()
    {
        Asset = ScriptableObject.CreateInstance<InputActionAsset>();
        Asset.name = GetType().Name;
        InputActionMap map = Asset.AddActionMap(GetType().Name);

        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        foreach (PropertyInfo property in GetType().GetProperties(flags))
        {
            var attribute = property.GetCustomAttribute<InputActionAttribute>();
            if (attribute == null || property.PropertyType != typeof(InputAction))
                continue;
            InputAction action = map.AddAction(property.Name, InputActionType.Button, attribute.KbmPath,
                groups: "KeyboardAndMouse");
            if (!string.IsNullOrEmpty(attribute.GamepadPath))
                action.AddBinding(attribute.GamepadPath, groups: "Gamepad");
            property.SetValue(this, action);
        }

        Asset.Enable();
    }

    public InputActionAsset Asset { get; }
}
