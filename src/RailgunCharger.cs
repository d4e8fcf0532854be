using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace HazardPay
{
    // Lets a player holding the two-handed railgun use the item charger: every read of
    // twoHanded in the interact paths goes through HandsFullAtTrigger instead.
    [HarmonyPatch]
    internal static class RailgunCharger
    {
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Only these three methods are rewritten. Other reads of twoHanded keep the vanilla
            // value.
            yield return AccessTools.Method(typeof(PlayerControllerB), "Interact_performed");
            yield return AccessTools.Method(typeof(PlayerControllerB), "ClickHoldInteraction");
            yield return AccessTools.Method(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger");
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo twoHanded = AccessTools.Field(typeof(PlayerControllerB), "twoHanded");
            MethodInfo handsFull = AccessTools.Method(typeof(RailgunCharger), nameof(HandsFullAtTrigger));
            foreach (CodeInstruction code in instructions)
            {
                // The player reference loaded for ldfld becomes the call's argument, so the stack
                // stays balanced. This holds only while HandsFullAtTrigger is static, takes a
                // PlayerControllerB and returns bool.
                if (code.LoadsField(twoHanded))
                {
                    code.opcode = OpCodes.Call;
                    code.operand = handsFull;
                }
                yield return code;
            }
        }

        // The vanilla value, except that hands holding the railgun count as free while
        // hovering over the trigger of an item charger.
        private static bool HandsFullAtTrigger(PlayerControllerB player)
        {
            // Free hands and any other two-handed item give the vanilla value.
            if (!player.twoHanded || player.currentlyHeldObjectServer is not RailgunItem)
            {
                return player.twoHanded;
            }
            InteractTrigger trigger = player.hoveringOverTrigger;
            // The hands count as free only when the hovered trigger is the charger's own
            // triggerScript. Other triggers on the same object still block.
            return trigger == null || !trigger.TryGetComponent(out ItemCharger charger) || charger.triggerScript != trigger;
        }
    }
}
