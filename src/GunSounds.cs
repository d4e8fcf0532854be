/*
 * Holds the shared gun sound clips and gives the game's own shotgun a safety state that is synced
 * and saved. VanillaShotgunSafety is added to every network prefab with a ShotgunItem. It settles
 * the safety once on the server and writes it into the object's synchronization data. The Harmony
 * patches add that component when the network manager or menu starts. They also fold a safety-off
 * tag into the shotgun's save value and strip it out again before the game reads its own bits.
 */
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace HazardPay
{
    internal static class GunSounds
    {
        internal static AudioClip Dry, SafetyOn, SafetyOff, ReloadStart, ReloadEnd;
        internal static AudioClip[] HandgunShots = new AudioClip[0];
        internal static AudioClip ShotFor(WeaponKind k)
        {
            var p = HandgunShots;
            // Returns a random clip from HandgunShots whatever the kind, or null when none are
            // loaded; PlayOneShot skips a null clip.
            return p == null || p.Length == 0 ? null : p[Random.Range(0, p.Length)];
        }
    }

    // Keeps the vanilla shotgun's safety in step. A loaded save marks the state as settled;
    // otherwise the server settles it before its first synchronization, so clients never
    // receive a stale safety state.
    internal sealed class VanillaShotgunSafety : NetworkBehaviour
    {
        /// <summary>
        /// Set once the safety is settled, by a save load or by the host, so later calls leave it
        /// alone.
        /// </summary>
        bool _initialized;
        internal void MarkLoaded() { _initialized = true; }
        void InitializeHost(ShotgunItem gun)
        {
            if (_initialized) return;
            // A shotgun kept from an earlier round has its safety on; otherwise the setting
            // decides.
            gun.safetyOn = gun.scrapPersistedThroughRounds || !Settings.GunsStartWithSafetyOff;
            _initialized = true;
        }
        public override void OnNetworkSpawn()
        {
            if (IsServer) InitializeHost(GetComponent<ShotgunItem>());
        }
        protected override void OnSynchronize<T>(ref BufferSerializer<T> serializer)
        {
            var gun = GetComponent<ShotgunItem>();
            // The writer settles the safety first in case synchronization runs before
            // OnNetworkSpawn. The reader then takes the server's value over its own.
            if (serializer.IsWriter) InitializeHost(gun);
            bool safety = gun.safetyOn;
            serializer.SerializeValue(ref safety);
            if (serializer.IsReader) gun.safetyOn = safety;
        }
    }

    [HarmonyPatch]
    internal static class VanillaShotgunSafetyPatches
    {
        /// <summary>
        /// A tag in the high 16 bits that marks a saved shotgun whose safety was off.
        /// </summary>
        const int SafetyOffTag = 0x4850_0000;
        /// <summary>
        /// Keeps the low 16 bits, which is the save value with the tag removed.
        /// </summary>
        const int ShellMask = ushort.MaxValue;

        [HarmonyPostfix, HarmonyPatch(typeof(GameNetworkManager), "Start")]
        static void NetworkManagerStarted() { Register(); }
        [HarmonyPostfix, HarmonyPatch(typeof(MenuManager), "Start")]
        static void MenuStarted() { Register(); }

        static void Register()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null) return;
            // Register runs from both Start patches; the component check stops a second pass from
            // adding a duplicate.
            foreach (var p in nm.NetworkConfig.Prefabs.Prefabs)
            {
                var obj = p.Prefab;
                if (obj != null && obj.GetComponent<ShotgunItem>() != null
                    && obj.GetComponent<VanillaShotgunSafety>() == null)
                    obj.AddComponent<VanillaShotgunSafety>();
            }
        }
        [HarmonyPostfix, HarmonyPatch(typeof(ShotgunItem), "GetItemDataToSave")]
        static void Save(ShotgunItem __instance, ref int __result)
        {
            // The tag is added only when the game's value leaves the high 16 bits empty, so a
            // value already using them is not overwritten.
            if (!__instance.safetyOn && (__result & unchecked((int)0xFFFF0000)) == 0)
                __result |= SafetyOffTag;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ShotgunItem), "LoadItemSaveData")]
        static void Decode(ref int saveData, out bool __state)
        {
            // __state carries the result from this prefix to the postfix. Only an exact tag match
            // counts, and the tag is then stripped so the game reads only its low bits.
            __state = (saveData & unchecked((int)0xFFFF0000)) == SafetyOffTag;
            if (__state) saveData &= ShellMask;
        }
        [HarmonyPostfix, HarmonyPatch(typeof(ShotgunItem), "LoadItemSaveData")]
        static void Loaded(ShotgunItem __instance, bool __state)
        {
            if (__state) __instance.safetyOn = false;
            // The state is marked settled whether or not a tag was found, so the host does not
            // reset a loaded shotgun's safety.
            __instance.GetComponent<VanillaShotgunSafety>()?.MarkLoaded();
        }
    }
}
