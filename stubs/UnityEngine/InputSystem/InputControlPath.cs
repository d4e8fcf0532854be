// Stand-in for the Input System's InputControlPath: readable names of control paths, and path lookup.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.InputSystem;

public static class InputControlPath
{
    [Flags]
    public enum HumanReadableStringOptions
    {
        None = 0,
        OmitDevice = 1 << 1,
        UseShortNames = 1 << 2,
    }

    // Display names the layouts give that splitting the name would not.
    private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Keyboard/leftCtrl"] = "Left Control",
        ["Keyboard/rightCtrl"] = "Right Control",
        ["Keyboard/backquote"] = "`",
        ["Keyboard/minus"] = "-",
        ["Keyboard/equals"] = "=",
        ["Keyboard/slash"] = "/",
        ["Keyboard/backslash"] = "\\",
        ["Keyboard/semicolon"] = ";",
        ["Keyboard/quote"] = "'",
        ["Keyboard/comma"] = ",",
        ["Keyboard/period"] = ".",
        ["Keyboard/leftBracket"] = "[",
        ["Keyboard/rightBracket"] = "]",
        ["Gamepad/dpad"] = "D-Pad",
    };

    // "<Keyboard>/q" -> "Q [Keyboard]", or "Q" with OmitDevice. A path with no device part is
    // returned as written.
    public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None,
        InputControl control = null)
    {
        if (string.IsNullOrEmpty(path))
            return string.Empty;
        if (!TrySplit(path, out string layout, out string controlPath) || controlPath.Length == 0)
            return path;

        // UseShortNames and the control argument are never read here, unlike the Input System,
        // which uses them for short display names and for names taken from a matching control.
        string text = DisplayName(layout, controlPath);
        if ((options & HumanReadableStringOptions.OmitDevice) != 0)
            return text;
        return text + " [" + layout + "]";
    }

    internal static string DisplayName(string layout, string controlPath)
    {
        if (controlPath == null)
            return layout;
        var parts = new List<string>();
        string sofar = layout;
        foreach (string part in controlPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            sofar += "/" + part;
            // Each name comes from the table above or from splitting the control name, not from
            // the layout display names the Input System uses.
            parts.Add(Names.TryGetValue(sofar, out string known) ? known : Words(part));
        }
        return string.Join("/", parts);
    }

    // "rightButton" -> "Right Button", "q" -> "Q".
    private static string Words(string name)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (i == 0)
                sb.Append(char.ToUpperInvariant(c));
            else if (char.IsUpper(c))
                sb.Append(' ').Append(c);
            else
                sb.Append(c);
        }
        return sb.ToString();
    }

    // "<Keyboard>/q" or "/Keyboard/q" -> ("Keyboard", "q").
    internal static bool TrySplit(string path, out string layout, out string controlPath)
    {
        layout = null;
        controlPath = null;
        if (string.IsNullOrEmpty(path))
            return false;
        string p = path.Trim();
        if (p.StartsWith("<"))
        {
            int close = p.IndexOf('>');
            if (close < 0)
                return false;
            layout = p.Substring(1, close - 1);
            controlPath = p.Substring(close + 1).TrimStart('/');
            return layout.Length > 0;
        }
        if (p.StartsWith("/"))
        {
            string rest = p.Substring(1);
            int slash = rest.IndexOf('/');
            layout = slash < 0 ? rest : rest.Substring(0, slash);
            controlPath = slash < 0 ? string.Empty : rest.Substring(slash + 1);
            return layout.Length > 0;
        }
        return false;
    }

    // The control a path names on the stand-in's devices, or null.
    internal static InputControl Resolve(string path)
    {
        if (!TrySplit(path, out string layout, out string controlPath) || controlPath.Length == 0)
            return null;
        InputDevice device = InputSystem.Device(layout);
        return device?.Find(controlPath, create: true);
    }
}
