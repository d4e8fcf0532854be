/*
 * Friendly fire levels: full, half or no damage to other players.
 */
namespace HazardPay;

public enum FriendlyFire
{
    On = 0,
    Reduced = 1,
    Off = 2,
}
