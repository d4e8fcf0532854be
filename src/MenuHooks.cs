/*
 * Builds one ModMenu tab for the weapons plugin. The spawn rows look up built prefabs for the
 * catalog's weapons and ammo. The crew-wide rows write config entries, and some of them push the
 * change through Net.BroadcastConfig. The remaining rows handle each player's own keys, aim and
 * recoil. Per-item prices go into the tuning editor through AllSettings, and any exception it
 * throws during registration is caught and ignored, so the rows added before it stay registered.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace HazardPay;

/// <summary>Everything in one ModMenu tab: spawn weapons and ammo, the shared and personal settings.</summary>
internal static class MenuHooks
{
    internal const string ModMenuGuid = "daniel.lethalcompany.modmenu";
    private const string Tab = "Dalbedex's Weapons";

    /// <summary>
    /// NoInlining keeps this method a separate JIT unit, so its references to ModMenu types are
    /// resolved only when Register itself runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        var weapons = Catalog.Weapons;
        // The menu hands back only an index, which maps into the same weapons list. A weapon with
        // no built prefab is passed to Spawn as null. The block check tests Registry.Built first
        // and only then falls through to NoPlayer.
        ModMenu.MenuApi.Choice(Tab, "Spawn weapon", weapons.Select(Catalog.Name).ToArray(),
            i => Registry.Spawn(Registry.WeaponPrefabs.TryGetValue(weapons[i], out var p) ? p : null,
                Player(), Catalog.Name(weapons[i])), requireInGame: true, requireAlive: true,
            blockReason: () => !Registry.Built ? "items not built" : NoPlayer());

        var ammo = Catalog.Ammo;
        ModMenu.MenuApi.Choice(Tab, "Spawn ammo", ammo.Select(Catalog.Name).ToArray(),
            i => Registry.Spawn(Registry.AmmoPrefabs.TryGetValue(ammo[i], out var p) ? p : null,
                Player(), Catalog.Name(ammo[i])), requireInGame: true, requireAlive: true,
            blockReason: () => !Registry.Built ? "items not built" : NoPlayer());

        ModMenu.MenuApi.Button(Tab, "Give gun rack", GunRack.Give, requireInGame: true, requireAlive: true,
            blockReason: NoPlayer);

        // Shared settings.
        int[] rackPrices = { 100, 150, 200 };
        // Each label is the price with a dollar sign: index 1 shows "$150" and stores 150 in
        // RackPrice. This row makes no BroadcastConfig call.
        ModMenu.MenuApi.Choice(Tab, "Gun rack price", rackPrices.Select(price => "$" + price).ToArray(),
            i => { Plugin.RackPrice.Value = rackPrices[i]; return "Gun rack costs $" + rackPrices[i]; },
            requireInGame: true, requireAlive: false, where: "ship store");

        // The choice index is cast straight to FriendlyFire, so On, Reduced and Off become the
        // enum values 0, 1 and 2. The value is saved before BroadcastConfig runs.
        ModMenu.MenuApi.Choice(Tab, "Friendly fire", new[] { "On", "Reduced", "Off" },
            i => { Plugin.FriendlyFireMode.Value = (FriendlyFire)i; Net.BroadcastConfig(); return "friendly fire " + (FriendlyFire)i; },
            requireInGame: true, requireAlive: false, where: "every player");
        ModMenu.MenuApi.Toggle(Tab, "Bat full swing stuns", () => Plugin.BatStun.Value,
            v => { Plugin.BatStun.Value = v; Net.BroadcastConfig(); return v ? "bat stun on" : "bat stun off"; },
            requireInGame: true, requireAlive: false, where: "every player");
        ModMenu.MenuApi.Toggle(Tab, "Guns start with safety off", () => Settings.GunsStartWithSafetyOff,
            v => { Plugin.GunsStartWithSafetyOff.Value = v; return v ? "New guns start with safety off" : "New guns start with safety on"; },
            requireInGame: true, requireAlive: false, where: "new guns only");

        // This player's own keys and aim.
        ModMenu.MenuApi.Button(Tab, "Show gun keys",
            () => "aim " + Keys.Fmt("[Aim]") + ", safety " + Keys.Fmt("[Safety]") + ", reload " + Keys.Fmt("[Reload]"),
            requireInGame: false, requireAlive: false,
            note: Plugin.InputUtilsLoaded ? "rebind in Settings > Controls" : "rebind in the config");

        // Each key row cycles through a few presets.
        KeyRow(Tab, "Aim key", Plugin.AimKey, () => GunKeys.Aim,
            new[] { "<Mouse>/rightButton", "<Mouse>/backButton", "<Mouse>/middleButton" },
            "Keys > Aim key: aims a gun.");
        KeyRow(Tab, "Reload key", Plugin.ReloadKey, () => GunKeys.Reload,
            new[] { "<Keyboard>/r", "<Mouse>/forwardButton", "<Keyboard>/o" },
            "Keys > Reload key: reloads a gun.");
        KeyRow(Tab, "Safety key", Plugin.SafetyKey, () => GunKeys.Safety,
            new[] { "<Keyboard>/q", "<Keyboard>/v", "<Keyboard>/p" },
            "Keys > Safety key: switches a gun's safety.");

        // These personal toggles write their own config entry and return a status line. None of
        // them calls BroadcastConfig.
        ModMenu.MenuApi.Toggle(Tab, "Aim key toggles aim", () => Plugin.AimHoldToggle.Value,
            v => { Plugin.AimHoldToggle.Value = v; return v ? "aim toggles" : "aim is held"; }, requireInGame: false, requireAlive: false, where: "just you");
        ModMenu.MenuApi.Toggle(Tab, "Crosshair", () => Plugin.Crosshair.Value,
            v => { Plugin.Crosshair.Value = v; return v ? "crosshair on" : "crosshair off"; }, requireInGame: false, requireAlive: false, where: "just you");
        ModMenu.MenuApi.Toggle(Tab, "Railgun charge/heat meter", () => Plugin.RailMeter.Value,
            v => { Plugin.RailMeter.Value = v; return v ? "railgun meter on" : "railgun meter off"; }, requireInGame: false, requireAlive: false,
            where: "just you");

        // Labels use "0.##" with the invariant culture, so 0.75 shows as "0.75" and 1 as "1", with
        // a dot in every locale.
        float[] sens = { 0.5f, 0.75f, 1f };
        ModMenu.MenuApi.Choice(Tab, "Aimed mouse sensitivity", sens.Select(s => s.ToString("0.##", CultureInfo.InvariantCulture)).ToArray(),
            i => { Plugin.ScopeSensitivity.Value = sens[i]; return "aimed sensitivity " + sens[i].ToString("0.##", CultureInfo.InvariantCulture); },
            requireInGame: false, requireAlive: false, where: "just you");
        // recoil and recoilNames are parallel arrays, so one index picks from both. For example,
        // index 2 stores 1.0 and reports "recoil normal".
        float[] recoil = { 0f, 0.5f, 1f, 1.5f };
        string[] recoilNames = { "Off", "Light", "Normal", "Strong" };
        ModMenu.MenuApi.Choice(Tab, "Recoil", recoilNames, i => { Plugin.RecoilStrength.Value = recoil[i]; return "recoil " + recoilNames[i].ToLowerInvariant(); }, requireInGame: false, requireAlive: false, where: "just you");

        HolidayShared.HolidayMenu.Register(Tab, Plugin.Xmas);

        // Per-item prices, in the tuning editor.
        try { AllSettings(); } catch (Exception) { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AllSettings()
    {
        // The callback adds one price setting for each weapon and each ammo config entry. Each
        // label is the catalog name plus " price".
        ModMenu.MenuApi.Tuning(() =>
        {
            foreach (var pair in Plugin.WeaponPrice)
                Price(Catalog.Name(pair.Key) + " price", pair.Value);
            foreach (var pair in Plugin.AmmoPrice)
                Price(Catalog.Name(pair.Key) + " price", pair.Value);
        });
    }

    private static void Price(string label, ConfigEntry<int> entry)
    {
        ModMenu.MenuApi.Setting(Tab, entry, label, requireOwner: true, where: "credits; the crew's store changes at once");
        // Any change to this entry, from the menu or elsewhere, triggers BroadcastConfig.
        entry.SettingChanged += (_, __) => Net.BroadcastConfig();
    }

    /// <summary>
    /// Adds a button that moves the config entry to the next preset and applies that path to the
    /// live action when the action exists. With InputUtils loaded the button is blocked instead,
    /// and the reason shows the binding in use.
    /// </summary>
    private static void KeyRow(string tab, string label, ConfigEntry<string> entry, Func<InputAction?> action,
        string[] cycle, string note)
    {
        ModMenu.MenuApi.Button(tab, label, () =>
        {
            // IndexOf returns -1 for a saved value that is not one of the presets, so (-1 + 1) % 3
            // picks the first preset. From the last preset, index 2, (2 + 1) % 3 wraps back to 0.
            int at = Array.IndexOf(cycle, entry.Value);
            string next = cycle[(at + 1) % cycle.Length];
            entry.Value = next;

            InputAction? a = action();
            // Only binding 0 is overridden. When the action is null, the new path is kept in
            // config alone.
            if (a != null) a.ApplyBindingOverride(0, next);
            return label + ": " + KeyName(next);
        }, requireInGame: false, requireAlive: false,
            blockReason: () => Plugin.InputUtilsLoaded
                ? "InputUtils: rebind it in Settings > Controls (now " + KeyName(Bound(action(), entry.Value)) + ")"
                : null,
            note: note + " Each press picks the next of " + string.Join(", ", Array.ConvertAll(cycle, KeyName))
                  + "; only you, saved in the config.");
    }

    /// <summary>
    /// Returns the effective path of binding 0. It falls back to the config value when there is no
    /// action, no binding, or an empty path.
    /// </summary>
    private static string Bound(InputAction? a, string fallback)
        => a != null && a.bindings.Count > 0 && !string.IsNullOrEmpty(a.bindings[0].effectivePath)
            ? a.bindings[0].effectivePath
            : fallback;

    /// <summary>
    /// Mouse buttons get fixed names. Other paths go through the Input System's readable form with
    /// the device omitted, and a one-character result such as "r" is upper-cased to "R". An empty
    /// result or any exception falls back to the raw path.
    /// </summary>
    private static string KeyName(string path)
    {
        try
        {
            switch (path)
            {
                case "<Mouse>/leftButton": return "LMB";
                case "<Mouse>/rightButton": return "Right click";
                case "<Mouse>/middleButton": return "Middle click";
                case "<Mouse>/backButton": return "Mouse 4";
                case "<Mouse>/forwardButton": return "Mouse 5";
            }

            string label = UnityEngine.InputSystem.InputControlPath.ToHumanReadableString(path,
                UnityEngine.InputSystem.InputControlPath.HumanReadableStringOptions.OmitDevice);
            return string.IsNullOrEmpty(label) ? path : (label.Length == 1 ? label.ToUpperInvariant() : label);
        }
        catch (Exception)
        {
            return path;
        }
    }

    private static GameNetcodeStuff.PlayerControllerB? Player() => GameNetworkManager.Instance.localPlayerController;

    /// <summary>
    /// Returns "not in a game" when the network manager or the local player is missing, and "you're
    /// dead" when that player is dead. Otherwise it returns null.
    /// </summary>
    private static string? NoPlayer()
    {
        GameNetcodeStuff.PlayerControllerB? player = GameNetworkManager.Instance?.localPlayerController;
        return player == null ? "not in a game" : player.isPlayerDead ? "you're dead" : null;
    }
}
