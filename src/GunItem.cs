/*
 * Implements the gun logic that is split between the holding client and the host. The holder
 * predicts shots by counting them in _pending, plays the effects at once and sends fire, reload
 * and safety requests through Net. The host checks shots in HostCanFire, takes the round in
 * HostAfterShot and runs the subclass's HostShoot and reload hooks. Every client receives the
 * results through OnShot and OnReloading, which settle the pending count and drive sounds, tracers
 * and the reload timer. Update advances the timer and the model's animator on every client, and
 * runs aiming, keys, body pose, scope and recoil only for the local holder.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HazardPay
{
    // The base the guns share: aiming, safety, reloads from reserve ammo and host-checked shots.
    public abstract class GunItem : HazardItem
    {
        internal int Rounds;
        internal bool SafetyOn;
        int _pending;                            // local shots the host hasn't confirmed yet
        /// <summary>
        /// This counter is incremented before each fire request, so every request carries a new id;
        /// as a ushort it wraps after 65535.
        /// </summary>
        ushort _shotSeq;
        bool _aimToggle;
        /// <summary>
        /// Marks the running reload as the empty one; it chooses ReloadShotgun2 over ReloadShotgun
        /// on the body.
        /// </summary>
        bool _reloadEmpty;
        Transform _muzzle;
        internal WeaponAnim Anim;
        float _lastLocalShot = -10f;
        /// <summary>
        /// Holds the time the running reload ends; -1 means no reload, which makes Reloading false.
        /// </summary>
        float _reloadUntil = -1f;
        /// <summary>
        /// After a stepped reload finishes, the model keeps its reloading flag until this time.
        /// </summary>
        float _reloadGrace = -1f;
        internal abstract WeaponKind Kind { get; }
        internal abstract int Capacity { get; }
        internal abstract float Interval { get; }
        internal abstract float AimFov { get; }
        internal abstract float NoiseRange { get; }
        protected abstract bool CanReload(int spare);
        internal abstract List<HitInfo> HostShoot(PlayerControllerB shooter, Vector3 origin, Vector3 dir, bool aimed);
        internal abstract float HostReloadSeconds(int spare);
        internal abstract void HostFinishReload(PlayerControllerB holder);
        // Per-gun policy hooks.
        protected virtual bool LongGun => false;                          // holds the gun pose even when not aiming
        /// <summary>
        /// Example: a config value of 2 acts as 1, and 0.05 acts as 0.1.
        /// </summary>
        protected virtual float AimSensitivity => Mathf.Clamp(Plugin.ScopeSensitivity.Value, 0.10f, 1.00f);
        protected virtual float AimWalk => 1f;                            // movement while aiming (1 = Vanilla's)
        protected virtual bool SteppedReload => false;                    // reload can be interrupted
        protected virtual bool SharesAim => false;                        // other clients see the aim pose
        internal override WeaponKind? AnimKind => Kind;
        internal AmmoKind AmmoType => Catalog.AmmoFor(Kind);
        internal bool Aiming { get; private set; }
        internal bool Reloading => _reloadUntil > Time.time;

        internal override bool HasState => true;
        internal override void GetState(out int a, out int b) { a = Rounds; b = SafetyOn ? 1 : 0; }
        /// <summary>
        /// Setting _filled keeps HazardItem.Start from replacing synced state with InitFresh. A
        /// count above Capacity is clamped, so 15 becomes 11 on the handgun.
        /// </summary>
        internal override void SetState(int a, int b) { _filled = true; Rounds = Mathf.Clamp(a, 0, Capacity); SafetyOn = (b & 1) != 0; RefreshTips(); }
        internal void ClearPending() { _pending = 0; RefreshTips(); }
        /// <summary>
        /// SafetyOn is the negation of the setting, so with GunsStartWithSafetyOff false a fresh
        /// gun starts with its safety on.
        /// </summary>
        protected override void InitFresh() { Rounds = Capacity; SafetyOn = !Settings.GunsStartWithSafetyOff; }

        // Save: rounds in the low 16 bits, safety in bit 16.
        public override int GetItemDataToSave() => Mathf.Clamp(Rounds, 0, 0xFFFF) | (SafetyOn ? 0x10000 : 0);
        /// <summary>
        /// Example: 0x10005 loads as 5 rounds with the safety on. The loaded count is clamped to
        /// Capacity, while the save itself allows up to 0xFFFF.
        /// </summary>
        protected override void LoadSave(int saveData) { Rounds = Mathf.Clamp(saveData & 0xFFFF, 0, Capacity); SafetyOn = (saveData & 0x10000) != 0; }

        // The host repeats the gun's state once it starts, so every client holds it.
        public override void Start()
        {
            base.Start();
            // The state is broadcast only when the host's copy is network-spawned.
            if (Net.IsHost && IsSpawned) Net.BroadcastState(this);
            // The muzzle is found by name anywhere in the hierarchy; it stays null when the model
            // has none, and MuzzlePosition then falls back.
            _muzzle = FindDeep(transform, "Muzzle");
            Anim = WeaponAnim.Find(transform);
        }

        // The muzzle bone if the model has one, else a point just ahead of the item.
        internal Vector3 MuzzlePosition =>
            _muzzle != null ? _muzzle.position : transform.position + transform.forward * 0.2f;
        /// <summary>
        /// Searches depth first in child order, checking t itself before its children, and returns
        /// the first match or null.
        /// </summary>
        static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var r = FindDeep(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }

        public override void EquipItem()
        {
            base.EquipItem();
            // The Q/E interact path is enabled only while a controller is in use; OwnKeys keeps
            // this flag in step each frame.
            if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = GunKeys.UsingController;
            // A new equip discards unconfirmed shots and the aim toggle left over from the
            // previous holder.
            _pending = 0; _aimToggle = false;
            Anim?.Forget();
        }

        public override void PocketItem() { StopLocal(); base.PocketItem(); }
        public override void DiscardItem() { StopLocal(); base.DiscardItem(); }
        protected virtual void StopLocal()
        {
            Ads.Drop(this);
            // Other clients are told the aim has ended, because Update stops sending poses once
            // the gun is pocketed or dropped.
            if (Aiming && SharesAim) Net.SendPose(this, 0);
            if (playerHeldBy != null)
            {
                // Only the local holder's client clears the body's pose bools.
                if (IsLocalHolder) SetAnimBools(playerHeldBy, false, false, false);
                playerHeldBy.equippedUsableItemQE = false;
            }
            Aiming = false; _aimToggle = false;
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            if (!IsLocalHolder) return;
            OnTrigger(buttonDown);
        }

        // Subclasses may handle the trigger their own way.
        protected virtual void OnTrigger(bool down) { if (down) TryFire(); }
        public override void ItemInteractLeftRight(bool right)
        {
            base.ItemInteractLeftRight(right);
            if (!IsLocalHolder) return;
            if (!GunKeys.UsingController) return;   // OwnKeys reads the keys itself then
            if (right) ReloadKey();
            else SafetyKey();
        }

        void ReloadKey()
        {
            // During a stepped reload, the reload key cancels it instead of starting a new one.
            if (Reloading && SteppedReload) { StopReload(); return; }
            TryReload();
        }
        void SafetyKey()
        {
            // The sound is chosen from the state before the toggle. The local toggle happens at
            // once and is then sent to the host.
            PlayOneShot(SafetyOn ? GunSounds.SafetyOff : GunSounds.SafetyOn, 0.8f);
            SafetyOn = !SafetyOn;
            Net.RequestSafety(this, SafetyOn);
            RefreshTips();
        }
        // Reads the safety and reload binds; nothing while a menu, the terminal or chat is open.
        void OwnKeys(PlayerControllerB p)
        {
            bool c = GunKeys.UsingController;
            if (p.equippedUsableItemQE != c) p.equippedUsableItemQE = c;
            // No binds are read in the terminal, in chat, or during special-interaction or grab
            // animations.
            if (p.inTerminalMenu || p.isTypingChat || p.inSpecialInteractAnimation || p.isGrabbingObjectAnimation) return;
            if (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen) return;
            // A gamepad triggers the bind itself - the item's own input handles it, and
            // doing it again here would toggle the safety twice.
            if (GunKeys.Safety?.WasPressedThisFrame() == true && !(GunKeys.Safety.activeControl?.device is Gamepad)) SafetyKey();
            if (GunKeys.Reload?.WasPressedThisFrame() == true && !(GunKeys.Reload.activeControl?.device is Gamepad)) ReloadKey();
        }

        protected void StopReload()
        {
            OnReloadCancelled();
            Net.RequestReloadStop(this);
        }
        /// <summary>
        /// This is a subclass hook for refusing a shot locally; the default never blocks.
        /// </summary>
        protected virtual bool LocalBlocked() => false;

        protected bool TryFire()
        {
            if (Reloading)
            {
                // A plain reload blocks the shot; a stepped reload is cancelled and firing
                // continues.
                if (!SteppedReload) return false;
                StopReload();
            }
            if (LocalBlocked()) return false;
            if (SafetyOn)
            {
                PlayOneShot(GunSounds.Dry, 0.6f);
                HUDManager.Instance?.DisplayTip(Catalog.Name(Kind), Keys.Fmt("The safety is on: [Safety]."), false, false, "LC_Tip1");
                return false;
            }
            // Unconfirmed shots count as spent. With 2 rounds and 2 pending, a third press
            // dry-fires until the host answers.
            if (Rounds - _pending <= 0) { PlayOneShot(GunSounds.Dry, 0.8f); return false; }
            if (Time.time - _lastLocalShot < Interval) return false;     // the host paces the real rate
            _lastLocalShot = Time.time;
            // This pending shot is removed in OnShot when the confirmation reaches this client, or
            // all at once by ClearPending or EquipItem.
            _pending++;
            var cam = playerHeldBy.gameplayCamera.transform;
            ShotEffects(local: true);
            Ads.Kick(this, Aiming);
            // The body's shotgun fire animation while aiming.
            if (Aiming) playerHeldBy.playerBodyAnimator.SetTrigger("ShootShotgun");
            // The request carries the camera's position and forward direction, not the muzzle's.
            Net.RequestFire(this, ++_shotSeq, cam.position, cam.forward, Aiming);
            RefreshTips();
            return true;
        }

        protected float SinceLocalShot => Time.time - _lastLocalShot;

        void TryReload()
        {
            if (Reloading) return;
            // The holder's reserve of this gun's ammo kind is counted here; CanReload decides from
            // it whether a reload can start.
            int spare = Ammo.Count(playerHeldBy, AmmoType);
            if (!CanReload(spare)) { PlayOneShot(GunSounds.Dry, 0.4f); return; }
            Net.RequestReload(this);
        }

        public override void Update()
        {
            base.Update();
            // Each client ends its own reload timer once the seconds given by OnReloading have
            // passed.
            if (_reloadUntil > 0f && Time.time >= _reloadUntil) FinishReloadLocal();
            // Runs on every client, not only the holder's.
            if (Anim != null) UpdateAnim(Anim);

            // For non-holders and pocketed guns, this drops any aim and ADS offset each frame and
            // skips the holder logic.
            if (!IsLocalHolder || isPocketed)
            {
                if (Aiming) Aiming = false;
                Ads.Drop(this);
                return;
            }
            var p = playerHeldBy;
            // Aiming is allowed only with no quick menu open and no sprint, terminal, chat,
            // special animation, ladder or reload.
            bool want = !(p.quickMenuManager != null && p.quickMenuManager.isMenuOpen) && !p.isSprinting && !p.inTerminalMenu && !p.isTypingChat &&
                   !p.inSpecialInteractAnimation && !p.isClimbingLadder && !Reloading;
            OwnKeys(p);
            bool hold = want && GunKeys.AimDown(Plugin.AimHoldToggle.Value);
            // In toggle mode, each true read of AimDown flips _aimToggle, which then stands in for
            // the held state.
            if (Plugin.AimHoldToggle.Value)
            {
                if (hold) _aimToggle = !_aimToggle;
                hold = _aimToggle;
            }
            bool aim = want && hold;
            // When the conditions are lost, for example by sprinting, the toggle is cleared, so
            // aiming does not resume afterwards.
            if (!want) _aimToggle = false;
            if (aim != Aiming)
            {
                Aiming = aim;
                RefreshTips();
                // The pose goes to other clients only when aiming changes, not every frame.
                if (SharesAim) Net.SendPose(this, PoseFlags());
            }
            // Long guns stay in the hold pose without aiming. The empty flag picks which of the
            // two reload bools is set.
            SetAnimBools(p, LongGun || Aiming || Reloading, Reloading && !_reloadEmpty, Reloading && _reloadEmpty);
            if (Aiming) Scope.Want(AimFov, AimSensitivity, AimWalk, Kind == WeaponKind.Sniper);
            // The sniper gets the scope call but no ADS offset.
            Ads.Tick(this, Aiming && Kind != WeaponKind.Sniper);
            Recoil.Tick(p);
            LocalUpdate(p);
        }
        internal override void OnPose(byte flags) => OthersAiming = (flags & 1) != 0;

        // Drives the gun model's own animator, on every client.
        internal bool OthersAiming { get; private set; }
        internal virtual void UpdateAnim(WeaponAnim a)
        {
            a.Bool(WeaponAnim.Safety, SafetyOn);
            // This uses the predicted count, so the empty state shows before the host confirms the
            // last shot.
            a.Bool(WeaponAnim.Empty, Rounds - _pending <= 0);
            // This includes the grace window after a stepped reload.
            a.Bool(WeaponAnim.Reloading, Reloading || Time.time < _reloadGrace);
            // The holder's own Aiming drives the model locally; other clients use the flags
            // received through OnPose.
            a.Bool(WeaponAnim.Aim, IsLocalHolder ? Aiming : OthersAiming);
        }
        /// <summary>
        /// The default fires the empty or normal reload trigger on each call and does not use first
        /// or seconds.
        /// </summary>
        internal virtual void AnimReloadStep(WeaponAnim a, bool first, bool empty, float seconds)
        { a.Trigger(empty ? WeaponAnim.ReloadEmpty : WeaponAnim.Reload); }
        // Per-gun extras for the holder's tick.
        protected virtual void LocalUpdate(PlayerControllerB p) { }

        // Pose bits sent to other clients; bit 0 is aiming.
        protected virtual byte PoseFlags() => (byte)(Aiming ? 1 : 0);

        // Vanilla's shotgun pose bools on the player's body.
        // The writes skip when nothing changed.
        static void SetAnimBools(PlayerControllerB p, bool hold, bool reload, bool reloadEmpty)
        {
            // A missing player or animator leaves the body untouched.
            var anim = p != null ? p.playerBodyAnimator : null;
            if (anim == null) return;
            if (anim.GetBool("HoldShotgun") != hold) anim.SetBool("HoldShotgun", hold);
            if (anim.GetBool("ReloadShotgun") != reload) anim.SetBool("ReloadShotgun", reload);
            if (anim.GetBool("ReloadShotgun2") != reloadEmpty) anim.SetBool("ReloadShotgun2", reloadEmpty);
        }

        public override void SetControlTipsForItem()
        {
            if (!IsLocalHolder || HUDManager.Instance == null) return;
            int reserve = Ammo.Count(playerHeldBy, AmmoType);
            // The fire row shows predicted rounds, never below zero: 11 rounds with 1 pending
            // shows 10/11.
            var rows = new List<string>
            {
                $"Fire ({Mathf.Max(0, Rounds - _pending)}/{Capacity}) : [LMB]",
                Aiming ? "Aiming : [Aim]" : "Aim : [Aim]",
                $"Reload ({reserve}) : [Reload]   Safety {(SafetyOn ? "ON" : "off")} : [Safety]",
            };
            HUDManager.Instance.ChangeControlTipMultiple(rows.Select(Keys.Fmt).ToArray(), true, itemProperties);
        }

        // ---------------- authoritative side ----------------
        internal virtual string HostCanFire()
        {
            // Returns a refusal reason, or null to allow the shot. The checks run in order, so the
            // safety outranks an empty magazine.
            if (SafetyOn) return "safety on";
            if (Rounds <= 0) return "empty";
            // A gun listed in Net.HostReloads is mid-reload on the host.
            if (Net.HostReloads.ContainsKey(this)) return "reloading";
            // Example: with a 0.2s Interval and a tolerance of 0.9, a shot 0.18s after the last
            // one is accepted.
            if (Time.time - _hostLastShot < Interval * Rules.IntervalTolerance) return "too fast";
            return null;
        }

        float _hostLastShot = -10f;
        /// <summary>
        /// Rounds never go below zero. This also stamps the host's last-shot time that HostCanFire
        /// compares against.
        /// </summary>
        internal virtual void HostAfterShot() { Rounds = Mathf.Max(0, Rounds - 1); _hostLastShot = Time.time; }

        internal virtual float HostNextReloadSeconds(int spare) => 0f;

        // Every shot, on every client: pending-shot accounting, effects and noise.
        internal void OnShot(ulong shooter, ushort shotId, Vector3 origin, bool aimed, List<HitInfo> hits)
        {
            bool mine = Net.Online && shooter == NetworkManager.Singleton.LocalClientId;
            // The shooter's client removes one pending shot instead of replaying effects it
            // already predicted. The floor at zero covers confirmations that arrive after
            // ClearPending or a re-equip.
            if (mine) _pending = Mathf.Max(0, _pending - 1);
            else ShotEffects(local: false);                 // the shooter already played these locally

            ShotVisuals(origin, hits);
            // Noise, visuals and the subclass follow-up run on every client, the shooter's
            // included.
            Noise(NoiseRange, 0.9f);
            AfterShot(shooter, mine);
            RefreshTips();
        }

        // What the shot's hits mean for this gun - per-subclass visuals and follow-ups.
        internal virtual void ShotVisuals(Vector3 origin, List<HitInfo> hits)
        {
            foreach (var h in hits) Effects.Impact(h);
            // The tracer runs from the shown muzzle to the last hit's point; with no hits, no
            // tracer is drawn.
            if (hits.Count > 0)
                Effects.Tracer(Ads.Shown(this, MuzzlePosition), hits[hits.Count - 1].Point);   // from the barrel
        }
        protected virtual void AfterShot(ulong shooter, bool mine) { }

        void ShotEffects(bool local)
        {
            PlayOneShot(GunSounds.ShotFor(Kind));
            Effects.MuzzleFlash(Ads.Shown(this, MuzzlePosition), transform);
            Anim?.Trigger(WeaponAnim.Fire);                        // every watcher, predicted or not
        }

        // Every client starts the reload animation and timer.
        internal void OnReloading(float seconds, bool empty)
        {
            // first is true only when neither a reload nor its grace window is running, so a step
            // that follows another passes false.
            bool first = !Reloading && Time.time >= _reloadGrace;
            if (Anim != null) AnimReloadStep(Anim, first, empty, seconds);
            // Each call restarts the timer from now rather than adding to it.
            _reloadUntil = Time.time + seconds;
            _reloadEmpty = empty;
            PlayOneShot(GunSounds.ReloadStart, 0.9f);
            RefreshTips();
        }

        /// <summary>
        /// Both timers are cleared together, so the model drops its reloading flag right away.
        /// </summary>
        internal void OnReloadCancelled() { _reloadUntil = -1f; _reloadGrace = -1f; RefreshTips(); }

        void FinishReloadLocal()
        {
            _reloadUntil = -1f;
            // Stepped reloads keep the reload animation a moment longer.
            _reloadGrace = SteppedReload ? Time.time + 0.35f : -1f;
            PlayOneShot(GunSounds.ReloadEnd, 0.9f);
            // The hold bool falls back to Aiming here; the next Update restores the long-gun hold.
            if (IsLocalHolder) SetAnimBools(playerHeldBy, Aiming, false, false);
            RefreshTips();
        }
    }
}
