/*
 * Implements a charge-and-release beam weapon whose ammunition is the item's battery charge.
 * Rounds is re-derived from the charge through Rules.RailShots whenever Charge is set, each
 * host-side shot subtracts Rules.RailShotCost, and the ship recharge refills it. Pressing the
 * trigger starts a local charge that others learn of through pose flags. Releasing after
 * RailChargeSeconds tries to fire, while holding past RailOverheatAfter locks the weapon locally
 * and asks the host, which accepts through HostOverheat; clients then react in OnOverheated. The
 * host checks shots against its own charge timer and lock, and charge and heat also drive sounds,
 * emissive glow and animator parameters.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace HazardPay;

public class RailgunItem : GunItem
{
    /// <summary>
    /// Bit for a charge in progress in the pose flags byte; bit 1 carries aiming, as set in
    /// PoseFlags.
    /// </summary>
    private const byte FlagCharging = 2;

    internal override WeaponKind Kind => WeaponKind.Railgun;
    internal override int Capacity => Rules.RailShotsPerCharge;
    internal override float Interval => Rules.RailCooldown;
    internal override float AimFov => Rules.RailAimFov;
    internal override float NoiseRange => Rules.RailNoise;
    protected override bool LongGun => true;

    private bool _charging;
    private float _chargeStart;

    // battery lives in Battery.charge; the vanilla meter and the ship recharge drive it
    private float Charge
    {
        get => insertedBattery?.charge ?? 0f;
        set
        {
            float v = Mathf.Clamp01(value);
            // With no battery yet, one is created holding the clamped value, and in either case
            // empty is true at zero. For example, setting 1.4 stores 1, and setting -0.2 stores 0
            // and marks the battery empty.
            if (insertedBattery == null) insertedBattery = new Battery(v <= 0, v);
            else { insertedBattery.charge = v; insertedBattery.empty = v <= 0; }
            Rounds = Rules.RailShots(v);
        }
    }

    /// <summary>
    /// State travels as an integer in thousandths of charge, so 0.4375 becomes 438 after rounding,
    /// and b carries the safety as 0 or 1.
    /// </summary>
    internal override void GetState(out int a, out int b) { a = Mathf.RoundToInt(Charge * 1000f); b = SafetyOn ? 1 : 0; }
    /// <summary>
    /// Charge is applied first so that the Rounds it derives is the value the base class receives.
    /// </summary>
    internal override void SetState(int a, int b) { Charge = a / 1000f; base.SetState(Rounds, b); }
    protected override void InitFresh()
    {
        base.InitFresh();
        Charge = 1f;
    }

    /// <summary>
    /// The charge in thousandths goes into the low 16 bits, clamped to 0..1000, and the safety goes
    /// into bit 16. For example, charge 0.75 with the safety on gives 750 | 65536 = 66286.
    /// </summary>
    public override int GetItemDataToSave() => Mathf.Clamp(Mathf.RoundToInt(Charge * 1000f), 0, 1000) | (SafetyOn ? 1 << 16 : 0);

    protected override void LoadSave(int saveData)
    {
        // Masking with 0xFFFF strips the safety bit, so 66286 yields 750 and a charge of 0.75.
        Charge = (saveData & 0xFFFF) / 1000f;
        SafetyOn = (saveData & (1 << 16)) != 0;
    }

    public override void ChargeBatteries()
    {
        base.ChargeBatteries();
        // The recharge changes the battery directly, so Rounds is re-derived from it here and the
        // tips are redrawn.
        Rounds = Rules.RailShots(Charge);
        RefreshTips();
    }

    protected override bool CanReload(int spare)
        => false;
    protected override bool LocalBlocked()
    {
        // Only the local lock is checked here; the host keeps its own lock in HostCanFire.
        if (Time.time < _lockUntil) { HUDManager.Instance?.DisplayTip(Catalog.Name(Kind), "Overheated: let it vent.", false, false, "LC_Tip1"); return true; }
        return false;
    }

    protected override void OnTrigger(bool down)
    {
        if (down)
        {
            // The checks run in order: an existing charge or the local lock ignores the press,
            // then the safety is checked, then a flat battery, then the interval since the last
            // local shot.
            if (_charging || LocalBlocked()) return;
            if (SafetyOn) { PlayOneShot(GunSounds.Dry, 0.6f); HUDManager.Instance?.DisplayTip(Catalog.Name(Kind), Keys.Fmt("The safety is on: [Safety]."), false, false, "LC_Tip1"); return; }
            if (Rounds <= 0) { PlayOneShot(GunSounds.Dry, 0.8f); HUDManager.Instance?.DisplayTip(Catalog.Name(Kind), "Battery flat: charge it on the ship.", false, false, "LC_Tip1"); return; }
            if (SinceLocalShot < Interval) return;
            _charging = true;
            _chargeStart = Time.time;
            // Others learn of the charge through the pose flags, and the charge noise is made at
            // once.
            Net.SendPose(this, PoseFlags()); Noise(Rules.RailChargeNoise, 0.6f);
            RefreshTips();
        }
        else
        {
            if (!_charging) return;
            // Releasing early only cancels the charge; a hold of at least RailChargeSeconds
            // attempts a shot, and the charge ends in both cases.
            if (Time.time - _chargeStart >= Rules.RailChargeSeconds) TryFire();
            EndCharge();
        }
    }

    private void EndCharge()
    {
        // The guard means repeated calls send only one pose update.
        if (!_charging) return;
        _charging = false;
        Net.SendPose(this, PoseFlags());
        RefreshTips();
    }

    protected override void LocalUpdate(PlayerControllerB p)
    {
        if (!_charging) return;
        // Dying, climbing a ladder or a special interaction cancels the charge without firing.
        if (p.isPlayerDead || p.inSpecialInteractAnimation || p.isClimbingLadder) { EndCharge(); return; }
        // Holding for RailChargeSeconds plus RailOverheatAfter overheats the weapon: the local
        // lock starts at once and the host is asked to confirm through Net.RequestOverheat.
        if (Time.time - _chargeStart >= Rules.RailChargeSeconds + Rules.RailOverheatAfter)
        {
            _lockUntil = Time.time + Rules.RailOverheatLockout;
            EndCharge();
            Net.RequestOverheat(this);
        }
    }

    protected override void StopLocal()
    {
        // The charge is cleared and a pose of 0 is sent directly, without EndCharge's tip refresh.
        if (_charging) { _charging = false; Net.SendPose(this, 0); }
        base.StopLocal();
    }

    protected override byte PoseFlags() => (byte)((Aiming ? 1 : 0) | (_charging ? FlagCharging : 0));
    internal override void OnPose(byte flags)
    {
        base.OnPose(flags);
        bool c = (flags & FlagCharging) != 0;
        // The first pose that carries the charging flag starts the timer on other clients and
        // makes the charge noise; while the flag stays set, the start time is kept.
        if (c && _othersChargeSince < 0) { _othersChargeSince = Time.time; Noise(Rules.RailChargeNoise, 0.6f); }
        if (!c) _othersChargeSince = -1f;
        // The host keeps a separate start time for checking shots, keeping the earliest one and
        // resetting it whenever the flag clears.
        if (Net.IsHost)
            _hostChargeSince = c ? (_hostChargeSince < 0 ? Time.time : _hostChargeSince) : -1f;
    }

    public override void SetControlTipsForItem()
    {
        if (!IsLocalHolder || HUDManager.Instance == null) return;
        string[] tips =
        {
            _charging ? "Charging... release to fire" : string.Format("Hold to charge, release to fire ({0}/{1}) : [LMB]", Rounds, Capacity),
            Aiming ? "Aiming : [Aim]" : "Aim : [Aim]",
            SafetyOn ? "Safety ON : [Safety]" : "Safety off : [Safety]"
        };
        HUDManager.Instance.ChangeControlTipMultiple(System.Array.ConvertAll(tips, Keys.Fmt), true, itemProperties);
    }

    internal override string HostCanFire()
    {
        if (Time.time < _hostLockUntil) return "overheated";   // the lock is a host decision
        string reason = base.HostCanFire();
        if (reason != null) return reason;
        // the host's own press is timed from its local start, everyone else's from the pose echo
        bool own = IsLocalHolder;
        // The host's own charge is timed from _chargeStart, and a remote holder whose charging
        // pose was never seen is refused.
        float since = own ? _chargeStart : _hostChargeSince;
        if (!own && since < 0) return "not charged";
        // A shot is accepted only when at least 0.9375 s have passed since that start.
        if (Time.time - since < 0.9375f) return "not charged";
        return null;
    }

    internal override List<HitInfo> HostShoot(PlayerControllerB shooter, Vector3 origin, Vector3 dir, bool aimed)
        => Hits.Beam(this, shooter, origin, dir);
    /// <summary>
    /// Each accepted shot drains RailShotCost through the Charge setter, which also lowers Rounds,
    /// and clears the host charge timer so that the next shot needs a fresh charge.
    /// </summary>
    internal override void HostAfterShot() { base.HostAfterShot(); Charge -= Rules.RailShotCost; _hostChargeSince = -1f; }
    internal override float HostReloadSeconds(int spare) => 0;
    internal override void HostFinishReload(PlayerControllerB holder) { }

    /// <summary>
    /// The owner held the charge too long: costs a shot and locks the weapon on the host.
    /// Returns whether the overheat is accepted.
    /// </summary>
    internal bool HostOverheat()
    {
        // The request is refused with an empty battery or while already locked, so repeated
        // requests cost at most one shot per lockout.
        if (Rounds <= 0 || Time.time < _hostLockUntil) return false;
        Charge -= Rules.RailShotCost;
        _hostLockUntil = Time.time + Rules.RailOverheatLockout;
        _hostChargeSince = -1f;
        return true;
    }

    internal void OnOverheated()
    {
        // The local lock restarts, any charge shown for another holder is dropped and a local
        // charge ends; only the holder sees the tip.
        _lockUntil = Time.time + Rules.RailOverheatLockout;
        _othersChargeSince = -1f;
        if (_charging) EndCharge();
        Anim?.Trigger(WeaponAnim.Overheat);
        PlayOneShot(GunSounds.ReloadStart, 1f);
        if (IsLocalHolder)
            HUDManager.Instance?.DisplayTip(Catalog.Name(Kind), "Overheated! Don't hold a full charge.", true, false, "LC_Tip1");
        RefreshTips();
    }

    internal override void ShotVisuals(Vector3 origin, List<HitInfo> hits)
    {
        // every body lights up, only the end of the run is a blast
        for (int i = 0; i < hits.Count; i++) { Effects.Impact(hits[i]); if (hits[i].Kind == HitInfo.World || i == hits.Count - 1) RailFx.Impact(hits[i].Point, hits[i].Normal, hits[i].Kind == HitInfo.World); }
        // Impact blasts go to world hits and to the last hit. The beam runs from the muzzle
        // position that Ads.Shown reports to the last hit's point, and nothing is drawn when there
        // are no hits.
        if (hits.Count > 0) RailFx.Beam(Ads.Shown(this, MuzzlePosition), hits[^1].Point);
    }

    /// <summary>
    /// A local charge takes precedence over one seen from another holder.
    /// </summary>
    private float ChargeSince => _charging ? _chargeStart : _othersChargeSince;
    /// <summary>0-1 while charging, -1 when nobody is.</summary>
    internal float MeterCharge => ChargeLevel();
    /// <summary>
    /// Heat stays at zero until the charge is full, then rises linearly to 1 over
    /// RailOverheatAfter, the point where LocalUpdate overheats. For example, halfway through that
    /// window gives 0.5.
    /// </summary>
    internal float MeterHeat
    {
        get
        {
            float since = ChargeSince;
            if (since < 0 || playerHeldBy == null || isPocketed) return 0f;
            return Mathf.Clamp01((Time.time - since - Rules.RailChargeSeconds) / Rules.RailOverheatAfter);
        }
    }
    internal float LockLeft => Mathf.Max(0, _lockUntil - Time.time);

    /// <summary>
    /// A value of -1 marks a timer as unset; the lock fields are Time.time deadlines.
    /// </summary>
    private float _lockUntil = -1;
    private float _othersChargeSince = -1;
    private float _hostChargeSince = -1;
    private float _hostLockUntil = -1;
    private bool _readyPlayed;
    private float _nextBeep;
    private Renderer[] _glow;
    /// <summary>
    /// _base holds each renderer's emission before tinting and _wrote the colour last written, so
    /// changes made elsewhere can be told apart from this code's own writes.
    /// </summary>
    private Color[] _base, _wrote;
    private bool _tinted;
    private MaterialPropertyBlock _block;
    private static readonly int EmissiveId = Shader.PropertyToID("_EmissiveColor");

    public override void LateUpdate()
    {
        base.LateUpdate();
        float level = ChargeLevel();
        // The ready sound plays once each time the charge reaches full and is rearmed when the
        // level drops below 1; the first beep waits 0.9 s after it.
        if (level >= 1f && !_readyPlayed)
        {
            _readyPlayed = true;
            PlayOneShot(RailMeter.Ready, 1f);            // fully charged
            _nextBeep = Time.time + 0.9f;
        }
        if (level < 1f) _readyPlayed = false;

        // the heat, heard: the beeps race faster as the lock comes closer
        float heat = MeterHeat;
        // Beeps start past 0.3 heat. Volume rises from 0.72 at 0.3 to 1.0 at full heat, and the
        // gap shrinks from 0.6 s to 0.12 s, so heat 0.65 gives 0.36 s.
        if (level >= 1f && heat > 0.3f && Time.time >= _nextBeep)
        {
            PlayOneShot(RailMeter.Beep, 0.6f + 0.4f * heat);
            _nextBeep = Time.time + Mathf.Lerp(0.6f, 0.12f, (heat - 0.3f) / 0.7f);
        }
        HeatGlow(heat);
    }

    /// <summary>
    /// The rails, core and coils glow as the weapon heats and while it is locked.
    /// Held in a property block so every railgun glows on its own.
    /// </summary>
    private void HeatGlow(float heat)
    {
        // During a lockout the glow fades with the lock time left, at most 0.9 of full, and the
        // stronger of heat and lock sets the level.
        float locked = LockLeft > 0 ? Mathf.Clamp01(LockLeft / Rules.RailOverheatLockout) : 0f;
        float level = Mathf.Max(heat, locked * 0.9f);
        // Renderers are found once, by exact object name, including inactive children.
        if (_glow == null)
        {
            // only the rails, core and coils glow; the rest of the model stays as it is
            var names = new[] { "Railgun_RailTop", "Railgun_RailBottom", "Railgun_Core", "Railgun_Coil1", "Railgun_Coil2", "Railgun_Coil3" };
            var list = new List<Renderer>();
            foreach (var part in GetComponentsInChildren<Renderer>(true))
            {
                if (System.Array.IndexOf(names, part.gameObject.name) >= 0) list.Add(part);
            }
            _glow = list.ToArray();
            _block = new MaterialPropertyBlock();
            _base = new Color[_glow.Length];
            _wrote = new Color[_glow.Length];
        }
        // Below 0.001, or with no matching renderers, the tint is removed and nothing new is
        // written.
        if (level <= 0.001f || _glow.Length == 0)
        {
            // only undo our own writes: whatever another mod put on this shared block stays
            if (_tinted)
                for (int i = 0; i < _glow.Length; i++)
                {
                    if (_glow[i] == null) continue;
                    _glow[i].GetPropertyBlock(_block);
                    if (_block.GetColor(EmissiveId) == _wrote[i])
                    {
                        _block.SetColor(EmissiveId, _base[i]);
                        _glow[i].SetPropertyBlock(_block);
                    }
                }
            _tinted = false;
            return;
        }
        _tinted = true;
        // past 0.6 heat the glow pulses, faster as it climbs
        float burn = heat > 0.6f ? 0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.Lerp(6f, 22f, (heat - 0.6f) / 0.4f)) : 1f;
        for (int i = 0; i < _glow.Length; i++)
        {
            var r = _glow[i];
            if (r == null) continue;
            r.GetPropertyBlock(_block);
            var current = _block.GetColor(EmissiveId);
            // An empty block falls back to the shared material's emissive colour, so the asset's
            // own glow is the starting point.
            if (current.maxColorComponent <= 0 && r.sharedMaterial != null && r.sharedMaterial.HasProperty(EmissiveId))
                current = r.sharedMaterial.GetColor(EmissiveId);
            if (current == _wrote[i]) current = _base[i]; else _base[i] = current;   // an asset's own emission is not an echo
            // HDR: the asset's own emission, brightened as it heats
            float intensity = Mathf.Max(current.maxColorComponent, 1f);
            var targetCol = RailMeter.HeatColour(Mathf.Max(heat, locked)) * intensity * (1.2f + 0.8f * burn);
            // The blend toward the heat colour reaches full at level 0.91; level 0.5 moves 55% of
            // the way.
            _wrote[i] = Color.Lerp(current, targetCol, Mathf.Clamp01(level * 1.1f));
            _block.SetColor(EmissiveId, _wrote[i]);
            r.SetPropertyBlock(_block);
        }
    }

    /// <summary>
    /// Returns -1 when no one is charging or the gun is unheld or pocketed; otherwise returns the
    /// elapsed fraction of RailChargeSeconds, clamped at 1.
    /// </summary>
    private float ChargeLevel()
    {
        float since = _charging ? _chargeStart : _othersChargeSince;
        if (since < 0 || playerHeldBy == null || isPocketed) return -1f;
        return Mathf.Clamp01((Time.time - since) / Rules.RailChargeSeconds);
    }

    internal override void UpdateAnim(WeaponAnim a)
    {
        base.UpdateAnim(a);
        float lvl = ChargeLevel();
        // Charging is shown whenever a level exists, and the -1 case is passed to the Charge
        // parameter as 0.
        a.Bool(WeaponAnim.Charging, lvl >= 0);
        a.Float(WeaponAnim.Charge, Mathf.Max(0f, lvl));
    }
}
