/*
 * Provides the base for the mod's grabbable items. On Start, an item takes any state Net has
 * queued for it, or else initialises itself fresh, and then registers with Festive for its holiday
 * skin. The _filled flag records that state has come from the network, a save or a fresh init, so
 * later steps don't overwrite it. Helpers report whether the local player holds the item, refresh
 * the holder's control tips, play pitched one-shot sounds and raise noise that enemies can hear.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace HazardPay
{
    // Shared plumbing for the items: state sync, save data, holiday skin, sounds and noise.
    public abstract class HazardItem : GrabbableObject
    {
        /// <summary>
        /// This is set by a state or save load; when it is already true, Start skips InitFresh.
        /// </summary>
        protected bool _filled;

        // The holiday skin overlay and the renderers it hides.
        internal GameObject XmasOverlay;
        internal List<Renderer> XmasHidden;

        internal virtual WeaponKind? AnimKind => null;
        internal virtual bool HasState => false;
        internal virtual void GetState(out int a, out int b) { a = 0; b = 0; }
        internal virtual void SetState(int a, int b) { }
        internal virtual void OnPose(byte flags) { }
        protected virtual void InitFresh() { }

        public override void Start()
        {
            base.Start();
            // State that Net queued before the item started is applied first. A gun whose pair
            // arrived early therefore keeps those rounds instead of a full magazine.
            if (Net.TakePending(this, out int a, out int b)) { SetState(a, b); _filled = true; }
            if (!_filled) { InitFresh(); _filled = true; }
            Festive.Add(this);
        }
        // The holiday skin's prefab name; null for none.
        internal virtual string XmasPrefab => null;
        public override void EnableItemMeshes(bool enable)
        {
            base.EnableItemMeshes(enable);
            // The skin follows the item's own renderers.
            if (XmasOverlay != null) Festive.Show(this, enable);
        }
        public override void OnDestroy()
        {
            // The item leaves Festive's set before the base teardown.
            Festive.Remove(this);
            base.OnDestroy();
        }

        public override void LoadItemSaveData(int saveData)
        {
            base.LoadItemSaveData(saveData);
            // The subclass decodes its part after the base load, and _filled then stops Start from
            // replacing the loaded value with InitFresh.
            LoadSave(saveData);
            _filled = true;
        }
        protected virtual void LoadSave(int saveData) { }

        internal bool IsLocalHolder => playerHeldBy != null && GameNetworkManager.Instance != null &&
                                       playerHeldBy == GameNetworkManager.Instance.localPlayerController;
        protected static PlayerControllerB LocalPlayer =>
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        protected void RefreshTips()
        {
            // Tips are refreshed only for the owning local holder, and not while the item is
            // pocketed.
            if (IsLocalHolder && !isPocketed && IsOwner) SetControlTipsForItem();
        }

        internal void PlayOneShot(AudioClip clip, float volume = 1f)
        {
            if (clip == null) return;
            var src = GetComponent<AudioSource>();
            if (src == null) return;
            // Each play varies the pitch by up to 5% either way.
            src.pitch = Random.Range(0.95f, 1.05f);
            src.PlayOneShot(clip, volume);
            // Also carried over walkie-talkies.
            WalkieTalkie.TransmitOneShotAudio(src, clip, volume);
        }

        // Alerts enemies; muffled inside the ship with its doors closed.
        internal void Noise(float range, float loudness)
        {
            var rm = RoundManager.Instance;
            if (rm == null) return;
            var h = playerHeldBy;
            // This counts as inside the closed ship only when a holder is in the ship room and its
            // doors are closed; an item with no holder never counts.
            bool hangar = h != null && h.isInHangarShipRoom && StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed;
            rm.PlayAudibleNoise(transform.position, range, loudness, 0, hangar, 0);
        }
    }
}
