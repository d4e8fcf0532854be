using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace HazardPay
{
    // The handgun - 11 rounds, semi-auto, aims down sights.
    public class PistolItem : GunItem
    {
        internal override WeaponKind Kind => WeaponKind.Handgun;
        internal override int Capacity => 11;
        internal override float Interval => Rules.PistolInterval;
        internal override float AimFov => Rules.PistolAimFov;
        internal override float NoiseRange => Rules.PistolNoise;
        protected override bool SharesAim => true;
        protected override bool CanReload(int spare) => Rules.PistolCanReload(Rounds, spare);

        internal override List<HitInfo> HostShoot(PlayerControllerB shooter, Vector3 origin, Vector3 dir, bool aimed)
        {
            // Tighter spread when aimed.
            Vector3 spread = Hits.Spread(dir, aimed ? Rules.PistolAimSpread : Rules.PistolHipSpread);
            return Hits.Bullet(this, shooter, origin, spread, Rules.PistolRange, Rules.PistolForce, Rules.PistolPlayerDamage);
        }

        internal override float HostReloadSeconds(int spare)
        {
            // 0 seconds when no reload is possible with the spare rounds.
            if (!Rules.PistolCanReload(Rounds, spare)) return 0f;
            return Rounds > 0 ? Rules.PistolReload : Rules.PistolReloadEmpty;   // short tactical (top-up) vs long reload (out of ammo)
        }

        internal override void HostFinishReload(PlayerControllerB holder)
        {
            // Reserve is counted when the reload ends, so ammo gained or lost meanwhile counts.
            int spare = Ammo.Count(holder, AmmoType);
            var (rounds, debit) = Rules.PistolReloadResult(Rounds, spare);
            // Positive debit draws from the reserve. If only 3 of 5 rounds can be taken, the
            // magazine gets 2 fewer. Negative debit hands rounds back to the reserve.
            if (debit > 0)
            {
                int took = Ammo.Take(holder, AmmoType, debit);
                rounds -= debit - took;                        // short deal: what you can pay for
            }
            else if (debit < 0 && !Ammo.Give(holder, AmmoType, -debit)) return;   // the spare rounds couldn't be returned; keep the magazine
            // The result is always kept within 0 and Capacity.
            Rounds = Mathf.Clamp(rounds, 0, Capacity);
        }
    }
}
