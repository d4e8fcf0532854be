using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;

namespace HazardPay;

// Shared view kick. Each frame the recoil that Ads has recorded for the local player's own shots
// is taken and applied: pitch goes into the camera, yaw turns the body. Nothing is applied while
// the player is dead, at the terminal or in a special interaction.
internal static class Recoil
{
    private static readonly AccessTools.FieldRef<PlayerControllerB, float> CameraUp =
        AccessTools.FieldRefAccess<PlayerControllerB, float>("cameraUp");

    internal static void Tick(PlayerControllerB p)
    {
        // Taken before the checks below, so recoil pending while dead or busy is dropped with its
        // settling, not saved up.
        Ads.TakeLook(Time.deltaTime, out float p_, out float y_);
        if (p_ == 0 && y_ == 0) return;                                       // nothing pending — the common case
        if (p == null || p.isPlayerDead || p.inTerminalMenu || p.inSpecialInteractAnimation || p.gameplayCamera == null) { Ads.DropLook(); return; }

        // Writes straight into the player's own pitch field.
        ref float up = ref CameraUp(p);
        up = Mathf.Clamp(up - p_, -80f, 60f);                                 // positive = kick up
        var t = p.gameplayCamera.transform;
        var e = t.localEulerAngles;
        // Only pitch is replaced; yaw and roll are kept.
        t.localEulerAngles = new Vector3(up, e.y, e.z);
        // Sideways kick turns the whole body around the world's vertical axis.
        if (y_ != 0 && p.thisPlayerBody != null) p.thisPlayerBody.Rotate(0f, y_, 0f, Space.World);
    }
}
