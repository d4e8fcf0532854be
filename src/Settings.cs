/*
 * Holds the host-decided settings: friendly fire, bat stun, the starting safety state and prices.
 * The host builds them from its own config and serializes them for clients. A client keeps the
 * received copy and uses it in place of its local config until Reset clears it. Sounds fills the
 * bat and gun sound slots by name, passing clips from the vanilla shovel and shotgun, or null when
 * either is absent.
 */
using System.Collections.Generic;
using Unity.Netcode;

namespace HazardPay;

internal static class Settings
{
    internal struct Values
    {
        public FriendlyFire FriendlyFire;
        public bool BatStun;
        public bool GunsStartWithSafetyOff;
        public int RackPrice;
        public Dictionary<WeaponKind, int> WeaponPrices;
        public Dictionary<AmmoKind, int> AmmoPrices;

        /// <summary>
        /// Read must see fields in this same order. Counts and keys are written as bytes, so a map
        /// of more than 255 entries would wrap its count.
        /// </summary>
        public void Write(FastBufferWriter w)
        {
            w.WriteValueSafe((byte)FriendlyFire);
            w.WriteValueSafe(BatStun);
            w.WriteValueSafe((byte)WeaponPrices.Count);
            foreach (var kv in WeaponPrices)
            {
                w.WriteValueSafe((byte)kv.Key);
                w.WriteValueSafe(kv.Value);
            }
            w.WriteValueSafe((byte)AmmoPrices.Count);
            foreach (var kv in AmmoPrices)
            {
                w.WriteValueSafe((byte)kv.Key);
                w.WriteValueSafe(kv.Value);
            }
            // These two go last so Read can treat them as optional when a shorter payload arrives.
            w.WriteValueSafe(RackPrice);
            w.WriteValueSafe(GunsStartWithSafetyOff);
        }

        public static Values Read(FastBufferReader r)
        {
            // Maps are created up front, so even an empty payload section yields empty, non-null
            // dictionaries.
            var v = new Values { WeaponPrices = new(), AmmoPrices = new() };
            r.ReadValueSafe(out byte ff); v.FriendlyFire = (FriendlyFire)ff;
            r.ReadValueSafe(out v.BatStun);
            r.ReadValueSafe(out byte n);
            for (int i = 0; i < n; i++)
            {
                r.ReadValueSafe(out byte k); r.ReadValueSafe(out int p);
                v.WeaponPrices[(WeaponKind)k] = p;
            }
            r.ReadValueSafe(out byte m);
            for (int i = 0; i < m; i++)
            {
                r.ReadValueSafe(out byte k); r.ReadValueSafe(out int p);
                v.AmmoPrices[(AmmoKind)k] = p;
            }
            // An int needs 4 bytes. A payload that ends earlier falls back to the local default
            // rack price.
            if (r.Length - r.Position >= 4) r.ReadValueSafe(out v.RackPrice);
            else v.RackPrice = Plugin.DefaultRackPrice;
            // When no byte remains, the flag keeps its default of false.
            if (r.Position < r.Length) r.ReadValueSafe(out v.GunsStartWithSafetyOff);
            return v;
        }
    }

    private static Values? _fromHost;

    /// <summary>
    /// The host always knows its settings; a client knows them only after FromHost.
    /// </summary>
    internal static bool Known => Net.IsHost || _fromHost.HasValue;

    /// <summary>
    /// The host, or a client that has not yet received host data, reads its own config.
    /// </summary>
    internal static Values Current =>
        Net.IsHost || !_fromHost.HasValue ? FromConfig() : _fromHost.Value;

    internal static FriendlyFire FriendlyFire => Current.FriendlyFire;

    /// <summary>
    /// Same choice as Current, but it reads a single field without building the price dictionaries.
    /// </summary>
    internal static bool GunsStartWithSafetyOff =>
        !Net.IsHost && _fromHost.HasValue
            ? _fromHost.Value.GunsStartWithSafetyOff
            : Plugin.GunsStartWithSafetyOff.Value;

    /// <summary>
    /// Prices from config are clamped to zero or more, so a negative entry becomes free, not a
    /// refund.
    /// </summary>
    internal static Values FromConfig()
    {
        var v = new Values
        {
            FriendlyFire = Plugin.FriendlyFireMode.Value,
            BatStun = Plugin.BatStun.Value,
            GunsStartWithSafetyOff = Plugin.GunsStartWithSafetyOff.Value,
            RackPrice = System.Math.Max(0, Plugin.RackPrice.Value),
            WeaponPrices = new(),
            AmmoPrices = new(),
        };
        foreach (var kv in Plugin.WeaponPrice)
            v.WeaponPrices[kv.Key] = System.Math.Max(0, kv.Value.Value);
        foreach (var kv in Plugin.AmmoPrice)
            v.AmmoPrices[kv.Key] = System.Math.Max(0, kv.Value.Value);
        return v;
    }

    internal static void FromHost(Values v)
    {
        _fromHost = v;
        // The received prices are pushed into the registry as soon as they arrive.
        Registry.ApplyPrices(v);
        Plugin.Log.LogInfo(
            $"HazardPay: host settings: friendly fire {v.FriendlyFire}, bat stun {v.BatStun}, " +
            $"{v.WeaponPrices.Count} weapon and {v.AmmoPrices.Count} ammo prices.");
    }

    /// <summary>
    /// Drops the host copy, so Current reverts to the local config.
    /// </summary>
    internal static void Reset() => _fromHost = null;
}

internal static class Sounds
{
    internal static void FromVanilla(Shovel shovel, ShotgunItem shotgun)
    {
        BatSounds.WindUp = Assets.Sound("SFX_Bat_WindUp", shovel != null ? shovel.reelUp : null);
        BatSounds.WhooshFull = Assets.Sound("SFX_Bat_WhooshFull", shovel != null ? shovel.swing : null);
        // The quick swing reuses the full whoosh clip as its fallback.
        BatSounds.WhooshQuick = Assets.Sound("SFX_Bat_WhooshQuick", BatSounds.WhooshFull);
        // Only the first vanilla hit clip is used, and only when the array has at least one entry.
        var ting = shovel != null && shovel.hitSFX is { Length: > 0 } ? shovel.hitSFX[0] : null;
        BatSounds.Ting = Assets.Sound("SFX_Bat_Ting", ting);

        var shots = shotgun != null ? shotgun.gunShootSFX : null;
        // Three handgun shot sounds are requested, with the shotgun's shot clips as the fallback
        // set.
        GunSounds.HandgunShots = Assets.Sounds("SFX_Handgun_Shot", 3, shots);
        GunSounds.Dry = Assets.Sound("SFX_Gun_Dry", shotgun != null ? shotgun.noAmmoSFX : null);
        GunSounds.SafetyOn = Assets.Sound("SFX_Gun_SafetyOn", shotgun != null ? shotgun.switchSafetyOnSFX : null);
        GunSounds.SafetyOff = Assets.Sound("SFX_Gun_SafetyOff", shotgun != null ? shotgun.switchSafetyOffSFX : null);
        GunSounds.ReloadStart = Assets.Sound("SFX_Handgun_MagOut", shotgun != null ? shotgun.gunReloadSFX : null);
        GunSounds.ReloadEnd = Assets.Sound("SFX_Handgun_MagIn", shotgun != null ? shotgun.gunReloadFinishSFX : null);
    }
}
