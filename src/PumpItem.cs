/*
 * Defines the pump weapon on top of GunItem: tuning comes from Rules, the host fires a cone of
 * hits through Hits.Cone, and reloads run as repeated steps that each load one shell. After each
 * shot, a living local player near the gun gets a big camera shake and may get ringing ears. While
 * shells remain, a pump animation and a delayed rack sound follow.
 */
using System.Collections.Generic;
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;

namespace HazardPay;

public class PumpItem : GunItem
{
    internal override WeaponKind Kind => WeaponKind.Pump;
    internal override int Capacity => Rules.PumpTube;
    internal override float Interval => Rules.PumpInterval;
    internal override float AimFov => Rules.PumpAimFov;
    internal override float NoiseRange => Rules.PumpNoise;
    protected override bool LongGun => true;
    protected override bool SteppedReload => true;
    /// <summary>
    /// Reloading is offered only while Rules.PumpStepSeconds reports a positive step time for the
    /// current tube count and the spare ammo.
    /// </summary>
    protected override bool CanReload(int spare) => Rules.PumpStepSeconds(Rounds, spare, true) > 0;

    internal override List<HitInfo> HostShoot(PlayerControllerB shooter, Vector3 origin, Vector3 dir, bool aimed)
        => Hits.Cone(this, shooter, origin, dir);

    internal override float HostReloadSeconds(int spare) => Rules.PumpStepSeconds(Rounds, spare, true);
    internal override void HostFinishReload(PlayerControllerB holder)
    {
        // Each step loads at most one shell, and a full tube takes nothing from the holder's ammo.
        if (Rounds >= Capacity) return;
        Rounds += Ammo.Take(holder, AmmoType, 1);
    }
    /// <summary>
    /// This is the same timing call as HostReloadSeconds, except that its last argument is false,
    /// and it times the steps after the first.
    /// </summary>
    internal override float HostNextReloadSeconds(int spare) => Rules.PumpStepSeconds(Rounds, spare, false);

    protected override void AfterShot(ulong shooter, bool mine)
    {
        var local = LocalPlayer;
        if (local != null && !local.isPlayerDead && Vector3.Distance(local.transform.position, transform.position) < Rules.PumpEarsRingDistance)
        {
            HUDManager.Instance?.ShakeCamera(ScreenShakeType.Big);
            // Ringing starts only when the ears timer has passed 16, so back-to-back shots don't
            // restart it. The shooter's own shot rings at 0.3 and a bystander's at 0.6, applied
            // 0.6 s later by EarsRing.
            if (SoundManager.Instance != null && SoundManager.Instance.timeSinceEarsStartedRinging > 16f)
                StartCoroutine(EarsRing(mine ? 0.3f : 0.6f));
        }
        if (Rounds > 0)
        {
            Anim?.Trigger(WeaponAnim.Pump);
            // Rack plays the closing sound 0.25 s after the shot, which gives the pump animation
            // time to start first.
            StartCoroutine(Rack());
        }
    }

    internal override void AnimReloadStep(WeaponAnim a, bool first, bool empty, float seconds)
    {
        if (first) a.Trigger(empty ? WeaponAnim.ReloadEmpty : WeaponAnim.Reload);
        a.Trigger(WeaponAnim.ShellIn);
    }

    private static IEnumerator EarsRing(float severity)
    {
        yield return new WaitForSeconds(0.6f);
        if (SoundManager.Instance != null) SoundManager.Instance.earsRingingTimer = severity;
    }

    private IEnumerator Rack()
    {
        yield return new WaitForSeconds(0.25f);
        PlayOneShot(GunSounds.ReloadEnd, 0.7f);
    }
}
