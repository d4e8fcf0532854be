namespace HazardPay;

/// <summary>
/// The names, store words and store texts of the weapons and ammo boxes. A name is also the prefix
/// of the item's price key in the config file.
/// </summary>
internal static class Catalog
{
    internal static readonly WeaponKind[] Weapons =
        { WeaponKind.Bat, WeaponKind.Handgun, WeaponKind.Pump, WeaponKind.Sniper, WeaponKind.Railgun };

    internal static readonly AmmoKind[] Ammo = { AmmoKind.Shells, AmmoKind.Pistol, AmmoKind.Rifle };

    // Kept apart from the vanilla items' names, so their store keywords never collide.
    internal static string Name(WeaponKind k) => k switch
    {
        WeaponKind.Bat => "Alloy Bat",
        WeaponKind.Handgun => "Sidearm",
        WeaponKind.Pump => "Riot Pump",
        WeaponKind.Sniper => "Bolt Rifle",
        WeaponKind.Railgun => "Arc Rail",
        _ => k.ToString(),
    };

    internal static string Name(AmmoKind k) => k switch
    {
        AmmoKind.Shells => "Pump Shells",
        AmmoKind.Pistol => "Pistol Rounds",
        AmmoKind.Rifle => "Rifle Rounds",
        _ => k.ToString(),
    };

    // The short word the store keyword is renamed to; one per kind.
    internal static string Word(WeaponKind k) => k switch
    {
        WeaponKind.Bat => "bat",
        WeaponKind.Handgun => "sidearm",
        WeaponKind.Pump => "pump",
        WeaponKind.Sniper => "rifle",
        WeaponKind.Railgun => "rail",
        _ => null,
    };

    internal static string Word(AmmoKind k) => k switch
    {
        AmmoKind.Shells => "shells",
        AmmoKind.Pistol => "rounds",
        AmmoKind.Rifle => "cartridges",
        _ => null,
    };

    internal static string Info(WeaponKind k) => k switch
    {
        WeaponKind.Bat => "ALLOY BAT\n\nHold to wind up, release to swing. A full swing hits harder and stuns small creatures.\n\n",
        WeaponKind.Handgun => $"SIDEARM\n\nSemi-automatic, {Rules.PistolMag} in the magazine. Reloads from pistol rounds.\n\n",
        WeaponKind.Pump => $"RIOT PUMP\n\nA close-range spread. Loads {Rules.PumpTube} shells one at a time.\n\n",
        WeaponKind.Sniper => $"BOLT RIFLE\n\nScoped, long range, {Rules.SniperMag} rounds. Reloads from rifle rounds.\n\n",
        WeaponKind.Railgun => $"ARC RAIL\n\nCharge, then release. The beam passes through up to {Rules.RailMaxTargets} targets. Runs on its battery; charge it on the ship. Don't hold a full charge.\n\n",
        _ => "",
    };

    internal static string Info(AmmoKind k) =>
        $"{Name(k).ToUpperInvariant()}\n\nA box of {Rules.BoxRounds(k)} rounds. Reloads take from the boxes you carry.\n\n";

    // In the game's weight units: 1 is weightless, each 0.01 above it is about a pound.
    internal static float Weight(WeaponKind k) => k switch
    {
        WeaponKind.Bat => 1.05f,
        WeaponKind.Handgun => 1.03f,
        WeaponKind.Pump => 1.12f,
        WeaponKind.Sniper => 1.15f,
        _ => 1.22f,
    };

    internal static AmmoKind AmmoFor(WeaponKind k) => k switch
    {
        WeaponKind.Handgun => AmmoKind.Pistol,
        WeaponKind.Pump => AmmoKind.Shells,
        WeaponKind.Sniper => AmmoKind.Rifle,
        _ => AmmoKind.None,
    };
}
