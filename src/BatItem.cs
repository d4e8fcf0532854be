/*
 * Runs a wind-up-and-swing melee weapon. On the holding client, a trigger press starts a wind-up
 * that locks item switching. Releasing starts a coroutine that waits for the hit delay and then
 * asks the host to resolve the swing from the camera pose. The host rate-limits swings in
 * HostCanSwing, and OnSwung plays the outcome on each client. Update and the pocket and discard
 * overrides lower an abandoned wind-up, which releases the player's lock and two-handed flag.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace HazardPay
{
    // The baseball bat.
    // Hold the trigger to wind up; held 0.3s or longer gives the full swing.
    public class BatItem : HazardItem
    {
        bool _winding;
        float _windStart;
        float _nextSwing;
        Coroutine _swing;
        internal override WeaponKind? AnimKind => WeaponKind.Bat;
        internal override string XmasPrefab => "HP_Bat_Xmas";
        float _hostLastSwing = -10f;

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            if (!IsLocalHolder) return;
            if (buttonDown)
            {
                // A press is ignored while winding, mid-swing, or before the cooldown has passed;
                // that cooldown is set when a swing ends or a wind-up is lowered.
                if (_winding || _swing != null || Time.time < _nextSwing) return;
                _winding = true;
                _windStart = Time.time;
                var p = playerHeldBy;
                p.activatingItem = true;                                            // locks item switching
                p.twoHanded = true;
                p.playerBodyAnimator.ResetTrigger("shovelHit");
                p.playerBodyAnimator.SetBool("reelingUp", true);                    // shoulder carry
                PlayOneShot(BatSounds.WindUp, 0.8f);
                return;
            }
            if (!_winding) return;
            // Example: with a 0.3s threshold, a release 0.25s after the press gives the quick
            // swing, and 0.3s or more gives the full one.
            bool full = Time.time - _windStart >= Rules.BatWindUpSeconds;
            _swing = StartCoroutine(Swing(full));
        }

        // The lock (p.activatingItem) is held for the whole swing.
        IEnumerator Swing(bool full)
        {
            _winding = false;
            var p = playerHeldBy;
            p.playerBodyAnimator.SetBool("reelingUp", false);
            p.UpdateSpecialAnimationValue(true, (short)p.transform.localEulerAngles.y, 0.4f, false);
            PlayOneShot(full ? BatSounds.WhooshFull : BatSounds.WhooshQuick);
            yield return new WaitForSeconds(Rules.BatHitDelay);                                 // blade arrival timing
            yield return new WaitForEndOfFrame();                                   // camera at its final spot for the frame
            // The bat may have been dropped or pocketed during the delay, so the swing is sent
            // only if the same player still holds it out.
            if (p != null && playerHeldBy == p && !isPocketed)
            {
                var cam = p.gameplayCamera.transform;
                Net.RequestSwing(this, full, cam.position, cam.forward, cam.right);
            }
            // The lock and two-handed flag are released whether or not the swing was sent.
            if (p != null) { p.activatingItem = false; p.twoHanded = false; }
            _nextSwing = Time.time + Rules.BatRecover;
            _swing = null;
        }

        public override void Update()
        {
            base.Update();
            // A wind-up is dropped once the bat leaves the local holder, is pocketed, or has been
            // held past Rules.BatMaxHold.
            if (_winding && (!IsLocalHolder || isPocketed || Time.time - _windStart > Rules.BatMaxHold)) Lower();
        }
        void Lower()
        {
            _winding = false;
            var p = playerHeldBy;
            if (p == null) return;
            p.playerBodyAnimator.SetBool("reelingUp", false);
            p.activatingItem = false;
            p.twoHanded = false;
            // Lowering also sets a 0.2s cooldown before the next press can start a wind-up.
            _nextSwing = Time.time + 0.2f;
        }
        /// <summary>
        /// Pocketing or dropping mid-wind-up lowers the bat first, so the player's lock and pose
        /// bools are cleared before the base handling.
        /// </summary>
        public override void PocketItem() { if (_winding) Lower(); base.PocketItem(); }
        public override void DiscardItem() { if (_winding) Lower(); if (playerHeldBy != null) playerHeldBy.activatingItem = false; base.DiscardItem(); }

        public override void SetControlTipsForItem()
        {
            if (!IsLocalHolder || HUDManager.Instance == null) return;
            HUDManager.Instance.ChangeControlTipMultiple(new[] { Keys.Fmt("Hold to wind up, release to swing : [LMB]") }, true, itemProperties);
        }

        // ---------------- authoritative side ----------------
        internal bool HostCanSwing()
        {
            // This is a host-side limit per bat: a request within 0.4125s of the last accepted one
            // is refused, and only accepted requests move the timestamp.
            if (Time.time - _hostLastSwing < 0.4125f) return false;   // matching swing lock + a touch
            _hostLastSwing = Time.time;
            return true;
        }

        internal void OnSwung(ulong swinger, bool full, List<HitInfo> hits)
        {
            // Offline, mine is false, so the whoosh and the remaining effects take the non-swinger
            // path.
            bool mine = Net.Online && swinger == NetworkManager.Singleton.LocalClientId;
            if (!mine)
            {
                PlayOneShot(full ? BatSounds.WhooshFull : BatSounds.WhooshQuick);  // the swinger already played it locally
            }
            if (hits.Count == 0) return;
            bool landed = false;
            foreach (var h in hits)
            {
                // World hits get an impact effect; any other hit kind counts as landed, and the
                // ting plays once however many landed.
                if (h.Kind == HitInfo.World) Effects.Impact(h);
                else landed = true;
            }
            if (landed) PlayOneShot(BatSounds.Ting);
            // Only the swinger's client fires the body's hit trigger.
            if (mine && playerHeldBy != null) playerHeldBy.playerBodyAnimator.SetTrigger("shovelHit");
            Noise(Rules.BatNoise, 0.8f);
        }
    }
}
