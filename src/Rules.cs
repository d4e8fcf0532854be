/*
 * Holds the weapon tuning in one stateless table: constants for timing, spread, range, noise and
 * field of view, plus pure functions. Callers pass in counts, distances or a weapon kind and get
 * back prices, ammo box sizes, force, player damage, reload steps and recoil. Player damage
 * depends on the friendly fire mode. Reload helpers take the loaded and spare round counts and
 * return a time or a count for the next step, so the reload arithmetic sits here and not in the
 * weapons.
 */
using UnityEngine;

namespace HazardPay;

public static class Rules
{
    public const int VanillaShellAmmoId = 1410;

    public const float BatWindUpSeconds = 0.30f;
    public const float BatHitDelay = 0.14f;
    public const float BatRecover = 0.41f;
    public const float BatMaxHold = 3f;
    public const float BatRadius = 0.9f;
    public const float BatLength = 1.9f;
    public const float BatSideOffset = 0.4f;
    public const float BatStunSeconds = 0.6f;
    public const float BatShove = 3f;
    public const float BatNoise = 17f;

    public const int PistolMag = 10;
    public const float PistolInterval = 0.20f;
    public const float PistolReload = 1.5f;
    public const float PistolReloadEmpty = 1.9f;
    public const float PistolHipSpread = 1.5f;
    public const float PistolAimSpread = 0.4f;
    public const float PistolRange = 60f;
    public const int PistolForce = 1;
    public const int PistolPlayerDamage = 20;
    public const float PistolNoise = 22f;
    public const float PistolAimFov = 52f;

    public const int PumpTube = 6;
    public const float PumpInterval = 0.9f;
    public const float PumpReloadStart = 0.30f;
    public const float PumpReloadShell = 0.50f;
    public const float PumpReloadPort = 0.40f;
    public const float PumpCone = 7f;
    public const float PumpRange = 30f;
    public const int PumpMaxTargets = 4;
    public const float PumpNoise = 30f;
    public const float PumpEarsRingDistance = 8f;
    public const float PumpAimFov = 56f;

    public const int SniperMag = 5;
    public const float SniperInterval = 1.2f;
    public const float SniperHipSpread = 3f;
    public const float SniperRange = 200f;
    public const int SniperForce = 7;
    public const int SniperPlayerDamage = 100;
    public const float SniperNoise = 45f;
    public const float SniperAimFov = 20f;
    public const float SniperAimSensitivity = 0.35f;
    public const float SniperAimWalk = 0.6f;
    public const float SniperRound = 0.55f;
    public const float SniperClip = 2.4f;

    public const int RailShotsPerCharge = 4;
    public const float RailChargeSeconds = 1.25f;
    public const float RailOverheatAfter = 3f;
    public const float RailOverheatLockout = 4f;
    public const int RailOverheatDamage = 10;
    public const float RailCooldown = 2.5f;
    public const float RailRange = 80f;
    public const int RailMaxTargets = 3;
    public const float RailWallThickness = 0.6f;
    public const int RailPlayerDamage = 100;
    public const float RailChargeNoise = 25f;
    public const float RailNoise = 50f;
    public const float RailAimFov = 58f;
    public const float RailShotCost = 0.25f;

    public const float RecoilAimed = 0.7f;
    public const float RecoilAimedBack = 0.5f;
    public const float RecoilSettle = 0.6f;

    public const float IntervalTolerance = 0.75f;
    public const float MaxOriginError = 3f;

    /// <summary>
    /// Any weapon kind without an entry, including ones added later, has a price of 0.
    /// </summary>
    public static int DefaultPrice(WeaponKind k) => k switch
    {
        WeaponKind.Bat => 45,
        WeaponKind.Handgun => 220,
        WeaponKind.Pump => 480,
        WeaponKind.Sniper => 650,
        WeaponKind.Railgun => 1100,
        _ => 0,
    };

    public static int DefaultPrice(AmmoKind k) => k switch
    {
        AmmoKind.Shells => 50,
        AmmoKind.Pistol => 35,
        AmmoKind.Rifle => 60,
        _ => 0,
    };

    /// <summary>
    /// Rounds in one purchased box of each ammo kind; an unlisted kind gives 0.
    /// </summary>
    public static int BoxRounds(AmmoKind k) => k switch
    {
        AmmoKind.Shells => 12,
        AmmoKind.Pistol => 30,
        AmmoKind.Rifle => 10,
        _ => 0,
    };

    /// <summary>
    /// A zero or negative base always gives 0, whatever the mode. Reduced halves the damage, rounds
    /// up and never drops below 1: 25 gives 13, 1 gives 1. Off gives 0, and any other mode value
    /// passes the full damage through.
    /// </summary>
    public static int PlayerDamage(int baseDamage, FriendlyFire ff)
    {
        if (baseDamage <= 0) return 0;
        return ff switch
        {
            FriendlyFire.Off => 0,
            FriendlyFire.Reduced => System.Math.Max(1, (baseDamage + 1) / 2),
            _ => baseDamage,
        };
    }

    public static int BatForce(bool full) => full ? 2 : 1;
    public static int BatPlayerDamage(bool full) => full ? 25 : 15;
    /// <summary>
    /// Only a full swing can stun, and only when the prefab's hp is from 1 to 8; a zero or negative
    /// hp never stuns.
    /// </summary>
    public static bool BatStuns(bool full, int prefabHp) =>
        full && prefabHp > 0 && prefabHp <= 8;

    /// <summary>
    /// Models a chambered round. Input is clamped to 0..11, a full magazine plus one. When a round
    /// is loaded, one stays in the chamber and the rest go back into the pool. The magazine refills
    /// to at most 10 from that pool, and the debit is what comes from spare. For 4 loaded and 20
    /// spare: 3 ejected, pool 23, magazine 10, result (11, 7). For 0 loaded and 5 spare the result
    /// is (5, 5). The debit is never negative, because the refill is at least the ejected count.
    /// </summary>
    public static (int loadedAfter, int debit) PistolReloadResult(int loaded, int spare)
    {
        loaded = System.Math.Max(0, System.Math.Min(loaded, PistolMag + 1));
        spare = System.Math.Max(0, spare);
        bool carried = loaded > 0;
        int ejected = loaded > 0 ? loaded - 1 : 0;
        int pool = spare + ejected;
        int newLoaded = System.Math.Min(PistolMag, pool);
        return (carried ? 1 + newLoaded : newLoaded, newLoaded - ejected);
    }

    /// <summary>
    /// Reloading is allowed only while below magazine plus chamber (11) and with spare rounds left.
    /// </summary>
    public static bool PistolCanReload(int loaded, int spare) =>
        spare > 0 && loaded < PistolMag + 1;

    /// <summary>
    /// Returns 0 when there is nothing to add. Each step after the first takes 0.5 s. The first
    /// step takes 0.8 s, plus PumpReloadPort when the tube is empty, so 1.2 s from empty.
    /// </summary>
    public static float PumpStepSeconds(int loaded, int spare, bool first) =>
        spare <= 0 || loaded >= PumpTube ? 0f
        : !first ? PumpReloadShell
        : 0.8f + (loaded == 0 ? PumpReloadPort : 0f);

    /// <summary>
    /// A full clip of 5 goes in at once in 2.4 s, but only from an empty rifle with at least 5
    /// spare. Otherwise rounds go in one at a time at 0.55 s each: 0 loaded with 3 spare loads one
    /// round.
    /// </summary>
    public static (float seconds, int add) SniperStep(int loaded, int spare) =>
        spare <= 0 || loaded >= SniperMag ? (0f, 0)
        : loaded == 0 && spare >= SniperMag ? (SniperClip, SniperMag)
        : (SniperRound, 1);

    /// <summary>
    /// n of 0, 1 or 2 gives 20, 12 or 7. Any other value, including 3 or a negative one, gives 0.
    /// </summary>
    public static int RailForce(int n) => n switch
    {
        2 => 7,
        1 => 12,
        0 => 20,
        _ => 0,
    };
    /// <summary>
    /// Scales the charge into 0..4 shots and clamps it. Charge 0.5 gives 2 and charge 1.3 gives 4.
    /// The small epsilon lets a product that lands a hair under a whole number still count that
    /// shot.
    /// </summary>
    public static int RailShots(float charge) =>
        System.Math.Max(0, System.Math.Min(RailShotsPerCharge,
            (int)System.Math.Floor(charge * RailShotsPerCharge + 0.001f)));

    /// <summary>
    /// Force steps down with distance: 5 up to 4 m, 4 up to 8, 3 up to 14, 2 up to 22 and 1 up to
    /// 30, then 0. The last bound comes from PumpRange, so changing that constant moves it.
    /// </summary>
    public static int PumpForce(float metres) =>
        metres <= 4f ? 5 :
        metres <= 8f ? 4 :
        metres <= 14f ? 3 :
        metres <= 22f ? 2 :
        metres <= PumpRange ? 1 : 0;

    /// <summary>
    /// Stepped by distance like PumpForce: 100 within 6 m, 60 to 12, 30 to 20, 10 out to PumpRange,
    /// then 0.
    /// </summary>
    public static int PumpPlayerDamage(float metres) =>
        metres <= 6f ? 100 :
        metres <= 12f ? 60 :
        metres <= 20f ? 30 :
        metres <= PumpRange ? 10 : 0;

    /// <summary>
    /// Per-shot recoil values for one weapon, looked up through Recoil.
    /// </summary>
    public struct RecoilKick
    {
        public float Climb, Side, Back, Pitch, Settle;
    }

    /// <summary>
    /// The bat, and any kind not listed, gets a zeroed kick.
    /// </summary>
    public static RecoilKick Recoil(WeaponKind k) => k switch
    {
        WeaponKind.Handgun => new RecoilKick
        {
            Climb = 1.8f, Side = 0.5f, Back = 0.035f,
            Pitch = 7f, Settle = 0.14f,
        },
        WeaponKind.Pump => new RecoilKick
        {
            Climb = 5f, Side = 1.2f, Back = 0.08f, Pitch = 14f, Settle = 0.30f,
        },
        WeaponKind.Sniper => new RecoilKick
        {
            Climb = 4f, Side = 0.6f, Back = 0.07f, Pitch = 10f, Settle = 0.32f,
        },
        WeaponKind.Railgun => new RecoilKick
        {
            Climb = 3f, Side = 0.5f, Back = 0.06f, Pitch = 6f, Settle = 0.24f,
        },
        _ => default,
    };
}
