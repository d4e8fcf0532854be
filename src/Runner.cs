/*
 * Drives per-frame work from a MonoBehaviour that registers itself as the static instance when it
 * wakes. Update ticks networking with any exception logged, then runs reload ticks on the host
 * only. LateUpdate resets Overrides whenever the StartOfRound instance changes, then ticks them.
 * Compat records at startup which of three other plugins are loaded.
 */
using UnityEngine;
using GameNetcodeStuff;

namespace HazardPay;

internal class Runner : MonoBehaviour
{
    internal static Runner Instance;

    private StartOfRound _round;

    private void Awake() => Instance = this;

    private void Update()
    {
        // Catching here keeps a failed net tick from aborting the rest of Update, so host reload
        // ticks still run.
        try { Net.Tick(); }
        catch (System.Exception e) { Plugin.Log.LogError($"HazardPay: net tick failed: {e}"); }
        if (Net.IsHost) Net.TickReloads();
    }

    private void LateUpdate()
    {
        var round = StartOfRound.Instance;
        if (round != _round)
        {
            Overrides.Reset();
            _round = round;
        }
        Overrides.Tick();
    }
}

internal static class Compat
{
    internal static bool TooManyEmotes;
    internal static bool BuyableShells;
    internal static bool LethalConfig;

    internal static void Detect()
    {
        var plugins = BepInEx.Bootstrap.Chainloader.PluginInfos;
        TooManyEmotes = plugins.ContainsKey("FlipMods.TooManyEmotes");
        BuyableShells = plugins.ContainsKey("MegaPiggy.BuyableShotgunShells");
        LethalConfig = plugins.ContainsKey("ainavt.lc.lethalconfig");
        Plugin.Log.LogInfo(
            $"HazardPay: TooManyEmotes {TooManyEmotes} (separate skeleton, no clash), " +
            $"BuyableShotgunShells {BuyableShells}, LethalConfig {LethalConfig}.");
    }
}
