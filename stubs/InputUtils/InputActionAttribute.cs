// Stand-in for LethalCompany InputUtils' InputActionAttribute: marks an LcInputActions property with its default keys.
using System;

namespace LethalCompanyInputUtils.Api;

[AttributeUsage(AttributeTargets.Property)]
public class InputActionAttribute : Attribute
{
    public InputActionAttribute(string kbmPath)
    {
        KbmPath = kbmPath;
    }

    public string KbmPath { get; }

    // The name shown in the game's Controls menu.
    public string Name { get; set; }

    public string GamepadPath { get; set; }
}
