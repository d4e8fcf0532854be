using System.Runtime.CompilerServices;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace HazardPay;

/// <summary>Optional extra: with ModelReplacementAPI installed, while the local player holds a gun in
/// that view, the replacement model's hands are aligned to the gun's grip. The patch is only applied
/// when that plugin is there to be patched.</summary>
internal static class ModelReplacementAds
{
    internal const string Guid = "meow.ModelReplacementAPI";

    /// <summary>
    /// Kept out of line so ModelReplacementAPI types are loaded only when this is called.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register(Harmony harmony)
    {
        var update = AccessTools.Method(typeof(BodyReplacementBase), "UpdateItemTransform");
        // With no such method, aiming still works, just without grip alignment.
        if (update == null)
        {
            Plugin.Log.LogWarning("Dalbedex's Weapons: this ModelReplacementAPI version has no UpdateItemTransform hook for aiming.");
            return;
        }

        harmony.Patch(update,
            postfix: new HarmonyMethod(typeof(ModelReplacementAds), nameof(AfterGripOffset)));
    }

    /// <summary>
    /// Runs after UpdateItemTransform, so the alignment replaces that method's grip placement.
    /// </summary>
    private static void AfterGripOffset(BodyReplacementBase __instance)
    {
        // Only the local holder of a gun in first person is adjusted.
        if (__instance.heldItem is not GunItem gun || !gun.IsLocalHolder
            || __instance.viewState == null || __instance.viewState.GetViewState() != ViewState.FirstPerson)
            return;

        Ads.AlignReplacementGrip(gun);
    }
}
