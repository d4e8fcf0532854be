/*
 * BepInEx entry point for the mod. Awake binds every config entry into static fields that other
 * classes read and migrates one old reload default. It then detects InputUtils, sets up keys,
 * spawns a persistent Runner object, wires the holiday toggle, applies Harmony patches and loads
 * assets. The mod menu and model replacement integrations are registered only when their plugins
 * are present. The soft dependencies make BepInEx load those plugins first, so the presence checks
 * can see them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HazardPay;

[BepInDependency("evaisa.lethallib")]
[BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(MenuHooks.ModMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(ModelReplacementAds.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(RackHulls.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Assigned at the start of Awake, so both are null before the plugin loads.
    /// </summary>
    internal static ManualLogSource Log;
    internal static Plugin Instance;
    readonly Harmony _harmony = new(PluginInfo.Guid);

    /// <summary>
    /// Filled in Awake with one entry per kind listed in Catalog, so a kind absent from Catalog has
    /// no key here.
    /// </summary>
    internal static readonly Dictionary<WeaponKind, ConfigEntry<int>> WeaponPrice = new();
    internal static readonly Dictionary<AmmoKind, ConfigEntry<int>> AmmoPrice = new();
    internal const int DefaultRackPrice = 150;
    internal static ConfigEntry<int> RackPrice;
    internal static ConfigEntry<FriendlyFire> FriendlyFireMode;
    internal static ConfigEntry<bool> BatStun;
    internal const string StartingSafetyLabel = "Guns start with safety off";
    internal static ConfigEntry<bool> GunsStartWithSafetyOff;
    internal static ConfigEntry<bool> AimHoldToggle, Crosshair, RailMeter;
    internal static ConfigEntry<float> ScopeSensitivity;
    internal static ConfigEntry<float> RecoilStrength;

    // Fallback paths for when LethalCompany InputUtils isn't installed.
    internal static ConfigEntry<string> AimKey;
    internal static ConfigEntry<string> SafetyKey;
    internal static ConfigEntry<string> ReloadKey;
    /// <summary>
    /// Set in Awake just before GunKeys.Init is called.
    /// </summary>
    internal static bool InputUtilsLoaded;
    internal static HolidayShared.Holiday Xmas;

    void Awake()
    {
        Log = Logger;
        Instance = this;

        // Config files written before 0.1.14 may still hold the old middle-mouse reload default;
        // those are moved to R.
        string prior = File.Exists(Config.ConfigFilePath)
            ? File.ReadLines(Config.ConfigFilePath).FirstOrDefault()?.Split(' ').LastOrDefault()?.TrimStart('v') : null;
        // A null or unparseable prior also counts as old. On a fresh file the reload entry already
        // holds the default, so the migration below changes nothing.
        bool pre0114 = !Version.TryParse(prior, out var v) || v < new Version(0, 1, 14);

        ReloadKey = Config.Bind("Keys (without InputUtils)", "Reload key", GunKeys.DefaultReload,
            "Reloads a gun. Input System path. Only used when LethalCompany InputUtils isn't installed; with it, rebind in the game's Controls menu.");
        // Only the exact old middle-button path is replaced, and any other binding the user chose
        // is kept. This must follow the Bind so that Value reflects what the file holds.
        if (pre0114 && ReloadKey.Value == "<Mouse>/middleButton") ReloadKey.Value = GunKeys.DefaultReload;

        RackPrice = Config.Bind("Store (host)", "Gun rack price", DefaultRackPrice, "Credits for the ship's wall-mounted gun rack.");
        // Changes to the rack price and to the starting safety are pushed to clients through
        // Net.BroadcastConfig as soon as they happen.
        RackPrice.SettingChanged += (_, _) => Net.BroadcastConfig();
        foreach (var w in Catalog.Weapons)
        {
            // Entry names come from Catalog.Name, so a weapon named X gets "X price", and defaults
            // come from Rules.
            WeaponPrice[w] = Config.Bind("Store (host)", Catalog.Name(w) + " price", Rules.DefaultPrice(w), "Credits. Everyone pays the host's price.");
        }
        foreach (var a in Catalog.Ammo)
        {
            AmmoPrice[a] = Config.Bind("Store (host)", Catalog.Name(a) + " price", Rules.DefaultPrice(a), $"Credits for a box of {Rules.BoxRounds(a)}.");
        }

        FriendlyFireMode = Config.Bind("Gameplay (host)", "Friendly fire", FriendlyFire.On,
            "On: full damage to other players. Reduced: half. Off: none. The host's choice counts for everyone.");
        BatStun = Config.Bind("Gameplay (host)", "Bat full swing stuns", true, "A full bat swing stuns small and medium monsters for 0.6 s.");
        GunsStartWithSafetyOff = Config.Bind("Gameplay (host)", StartingSafetyLabel, true,
            "New guns, including vanilla shotguns, start with the safety off. Disable to start new guns with the safety on.");
        GunsStartWithSafetyOff.SettingChanged += (_, _) => Net.BroadcastConfig();

        AimHoldToggle = Config.Bind("Local", "Aim toggles", false, "The aim key toggles aim instead of holding it.");
        Crosshair = Config.Bind("Local", "Crosshair", true, "A small reticle in the middle of the screen while a weapon is in hand.");
        RailMeter = Config.Bind("Local", "Railgun meter", true, "Charge and heat bars under the crosshair while holding the railgun.");
        ScopeSensitivity = Config.Bind("Local", "Aimed mouse sensitivity", 0.75f, "Mouse speed while aiming, as a share of normal (0.1-1).");
        RecoilStrength = Config.Bind("Local", "Recoil", 1f, "How hard the guns kick your view and hands, as a share of normal (0 = off, up to 2).");
        AimKey = Config.Bind("Keys (without InputUtils)", "Aim key", "<Mouse>/rightButton",
            "Aims a gun. Input System path. Only used when LethalCompany InputUtils isn't installed; with it, rebind in the game's Controls menu.");
        SafetyKey = Config.Bind("Keys (without InputUtils)", "Safety key", "<Keyboard>/q",
            "Switches a gun's safety. Input System path. Only used when LethalCompany InputUtils isn't installed; with it, rebind in the game's Controls menu.");

        InputUtilsLoaded = Chainloader.PluginInfos.ContainsKey("com.rune580.LethalCompanyInputUtils");
        GunKeys.Init();

        // A hidden GameObject marked DontDestroyOnLoad keeps Runner alive across scene loads, and
        // HideAndDontSave keeps it out of the hierarchy and out of scene saves.
        var go = new GameObject("HazardPay.Runner");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        go.AddComponent<Runner>();

        Xmas = new(Config, Logger, "JalriTor", null);
        // Festive.Apply runs whenever the holiday setting changes.
        Xmas.Changed += Festive.Apply;
        // PatchAll applies every Harmony patch class in this assembly. RackHulls registers its
        // patches every time, while the model replacement patches need that plugin loaded.
        _harmony.PatchAll(typeof(Plugin).Assembly);
        RackHulls.Register(_harmony);
        if (Chainloader.PluginInfos.ContainsKey(ModelReplacementAds.Guid))
        {
            ModelReplacementAds.Register(_harmony);
        }
        Assets.Load();
        Compat.Detect();
        if (Chainloader.PluginInfos.ContainsKey(MenuHooks.ModMenuGuid))
        {
            MenuHooks.Register();
        }
        Log.LogInfo($"Dalbedex's Weapons {PluginInfo.Version} loaded (InputUtils {(InputUtilsLoaded ? "found" : "not found")}).");
    }
}
