/*
 * Byte-sized weapon and ammo identifiers, with AmmoKind.None as the zero default.
 */
namespace HazardPay;

public enum WeaponKind : byte
{
    Bat = 0,
    Handgun = 1,
    Pump = 2,
    Sniper = 3,
    Railgun = 4,
}

public enum AmmoKind : byte
{
    None = 0,
    Shells = 1,
    Pistol = 2,
    Rifle = 3,
}
