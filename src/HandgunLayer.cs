/*
 * After each player's Update, decides whether that player is reloading or aiming a held,
 * unpocketed handgun while alive, and hands the answer to WeaponAnim.BothHands, which eases a
 * per-player weight and lifts the body's two-handed layer to it. The eased weight is kept per
 * player between frames in Eased, and the entry is dropped once the weight reaches zero.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace HazardPay
{
    // Raises the body's two-handed layer while a held handgun is aimed or reloaded, and eases it back down after.
    [HarmonyPatch]
    internal static class HandgunLayer
    {
        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyPostfix]
        private static void UpdatePost(PlayerControllerB __instance)
        {
            try
            {
                // A player with no entry gets 0.
                Eased.TryGetValue(__instance, out float eased);
                PistolItem pistol = __instance.currentlyHeldObjectServer as PistolItem;
                bool holding = pistol != null && !pistol.isPocketed && !__instance.isPlayerDead;
                // A player with no handgun and no weight left is skipped, so unarmed players cost
                // one lookup.
                if (!holding && eased <= 0f)
                {
                    return;
                }
                // The holder's own aim flag is used locally, and the flag seen from others is used
                // for everyone else.
                bool want = holding && (pistol.Reloading || (pistol.IsLocalHolder ? pistol.Aiming : pistol.OthersAiming));
                // When the gun stops being held, the weight goes straight to 0 instead of easing,
                // so the entry is removed below.
                float next = holding ? WeaponAnim.BothHands(__instance.playerBodyAnimator, want, eased, Time.deltaTime) : 0f;
                if (next > 0f)
                {
                    Eased[__instance] = next;
                }
                else
                {
                    Eased.Remove(__instance);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("HazardPay: handgun layer skipped: " + e.Message);
            }
        }

        private static readonly Dictionary<PlayerControllerB, float> Eased = new Dictionary<PlayerControllerB, float>();
    }
}
