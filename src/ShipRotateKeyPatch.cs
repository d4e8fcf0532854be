using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine.InputSystem;
using Emit = System.Reflection.Emit;

namespace HazardPay;

// Vanilla ties ship-build furniture rotation to the reload key, which can also
// be the gun's reload key. While a gun is held, a gun key does not rotate.
[HarmonyPatch(typeof(ShipBuildModeManager), "Update")]
internal static class ShipRotateKeyPatch
{
    /// <summary>
    /// The transpiler finds ldstr "ReloadBatteries", ldc.i4.0, FindAction(string, bool) and
    /// IsPressed in order. It swaps only the first matching IsPressed call for RotatePressed.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        var findAction = AccessTools.Method(typeof(InputActionAsset), nameof(InputActionAsset.FindAction),
            new[] { typeof(string), typeof(bool) });
        var isPressed = AccessTools.Method(typeof(InputAction), nameof(InputAction.IsPressed));

        // The loop starts at 3 so the three look-behind indices are always valid.
        for (int i = 3; i < code.Count; i++)
            if (code[i - 3].opcode == Emit.OpCodes.Ldstr && Equals(code[i - 3].operand, "ReloadBatteries") &&
                code[i - 2].opcode == Emit.OpCodes.Ldc_I4_0 && code[i - 1].Calls(findAction) &&
                code[i].Calls(isPressed))
            {
                // The InputAction is already on the stack, so a static call taking it and
                // returning bool leaves the stack as callvirt IsPressed did.
                code[i].opcode = Emit.OpCodes.Call;
                code[i].operand = AccessTools.Method(typeof(ShipRotateKeyPatch), nameof(RotatePressed));
                return code;
            }

        // With no match, the code is returned unchanged and vanilla rotation keeps working as
        // before.
        Plugin.Log.LogWarning("HazardPay: ship furniture rotation binding not found.");
        return code;
    }

    /// <summary>
    /// Rotation is blocked only while a gun is held and the pressing control is a gun key.
    /// </summary>
    private static bool RotatePressed(InputAction rotate) =>
        rotate.IsPressed() && (GunKeys.HeldGun() == null || !GunKeys.IsGunKey(rotate.activeControl));
}

// Vanilla item keys also fire with the gun in hand, on every game action the
// key is bound to. While the gun is held a gun key does the gun's job and
// never reaches the vanilla action.
[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB))]
internal static class SharedKeyPatches
{
    // Lets the vanilla action through unless a non-gamepad gun key caused it
    // while the local player holds the gun.
    private static bool Allow(GameNetcodeStuff.PlayerControllerB p,
        InputAction.CallbackContext context)
    {
        // Any exception lets the vanilla action run, so a failure here never swallows input.
        try
        {
            // Gamepad input and other players' callbacks always pass through.
            if (context.control?.device is Gamepad || p == null ||
                p != GameNetworkManager.Instance?.localPlayerController ||
                GunKeys.HeldGun() == null)
                return true;

            return !GunKeys.IsGunKey(context);
        }
        catch { return true; }
    }

    [HarmonyPatch("ItemSecondaryUse_performed"), HarmonyPrefix]
    static bool ItemSecondaryUsePerformed(GameNetcodeStuff.PlayerControllerB __instance,
        InputAction.CallbackContext context) => Allow(__instance, context);

    [HarmonyPatch("ItemTertiaryUse_performed"), HarmonyPrefix]
    static bool ItemTertiaryUsePerformed(GameNetcodeStuff.PlayerControllerB __instance,
        InputAction.CallbackContext context) => Allow(__instance, context);

    [HarmonyPatch("QEItemInteract_performed"), HarmonyPrefix]
    static bool QEItemInteractPerformed(GameNetcodeStuff.PlayerControllerB __instance,
        InputAction.CallbackContext context) => Allow(__instance, context);

    [HarmonyPatch("InspectItem_performed"), HarmonyPrefix]
    static bool InspectItemPerformed(GameNetcodeStuff.PlayerControllerB __instance,
        InputAction.CallbackContext context) => Allow(__instance, context);

    [HarmonyPatch("Interact_performed"), HarmonyPrefix]
    static bool InteractPerformed(GameNetcodeStuff.PlayerControllerB __instance,
        InputAction.CallbackContext context) => Allow(__instance, context);

    [HarmonyPatch("Discard_performed"), HarmonyPrefix]
    static bool DiscardPerformed(GameNetcodeStuff.PlayerControllerB __instance,
        InputAction.CallbackContext context) => Allow(__instance, context);

    [HarmonyPatch("UseUtilitySlot_performed"), HarmonyPrefix]
    static bool UseUtilitySlotPerformed(GameNetcodeStuff.PlayerControllerB __instance,
        InputAction.CallbackContext context) => Allow(__instance, context);

    [HarmonyPatch("ActivateItem_performed"), HarmonyPrefix]
    static bool ActivateItemPerformed(GameNetcodeStuff.PlayerControllerB __instance,
        InputAction.CallbackContext context) => Allow(__instance, context);

    /// <summary>
    /// The cancel is blocked along with the perform, so a shared key's release does not reach the
    /// vanilla item either.
    /// </summary>
    [HarmonyPatch("ActivateItem_canceled"), HarmonyPrefix]
    static bool ActivateItemCanceled(GameNetcodeStuff.PlayerControllerB __instance,
        InputAction.CallbackContext context) => Allow(__instance, context);

    [HarmonyPatch("Emote1_performed"), HarmonyPrefix]
    static bool Emote1Performed(GameNetcodeStuff.PlayerControllerB __instance,
        InputAction.CallbackContext context) => Allow(__instance, context);

    [HarmonyPatch("Emote2_performed"), HarmonyPrefix]
    static bool Emote2Performed(GameNetcodeStuff.PlayerControllerB __instance,
        InputAction.CallbackContext context) => Allow(__instance, context);
}

// The gun keys only listen while the player is actually playing.
[HarmonyPatch]
internal static class GunKeyPatches
{
    /// <summary>
    /// The gun keys are on from StartOfRound OnEnable until its OnDisable.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "OnEnable"), HarmonyPostfix]
    static void On() => GunKeys.Enable(true);

    [HarmonyPatch(typeof(StartOfRound), "OnDisable"), HarmonyPostfix]
    static void Off() => GunKeys.Enable(false);
}
