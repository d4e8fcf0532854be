using GameNetcodeStuff;

namespace HazardPay;

/// <summary>
/// The rounds a player carries in ammo boxes (and, for shells, the vanilla shotgun shells).
/// Counting reads the inventory; taking and giving run on the host.
/// </summary>
internal static class Ammo
{
    internal static int Count(PlayerControllerB player, AmmoKind kind)
    {
        if (player == null || player.ItemSlots == null || kind == AmmoKind.None) return 0;
        int n = 0;
        foreach (var item in player.ItemSlots)
        {
            if (item is AmmoBox box && box.Kind == kind) n += box.Rounds;
            else if (IsVanillaShell(item, kind)) n++;
        }
        return n;
    }

    /// <summary>
    /// Takes up to n rounds in slot order and returns how many were taken. A box left empty and
    /// each vanilla shell taken leave the inventory.
    /// </summary>
    internal static int Take(PlayerControllerB player, AmmoKind kind, int n)
    {
        if (player == null || player.ItemSlots == null || kind == AmmoKind.None) return 0;
        int took = 0;
        for (int slot = 0; slot < player.ItemSlots.Length && took < n; slot++)
        {
            var item = player.ItemSlots[slot];
            if (item is AmmoBox box && box.Kind == kind && box.Rounds > 0)
            {
                int t = System.Math.Min(box.Rounds, n - took);
                box.Rounds -= t;
                took += t;
                if (box.Rounds <= 0) Net.Consume(player, slot);
                else Net.BroadcastState(box);
            }
            else if (IsVanillaShell(item, kind))
            {
                took++;
                Net.Consume(player, slot);
            }
        }
        return took;
    }

    /// <summary>
    /// Puts n rounds back into the first box of that kind the player carries; false when there is none.
    /// </summary>
    internal static bool Give(PlayerControllerB player, AmmoKind kind, int n)
    {
        if (player == null || player.ItemSlots == null || kind == AmmoKind.None) return false;
        foreach (var item in player.ItemSlots)
        {
            if (item is not AmmoBox box || box.Kind != kind) continue;
            box.Rounds += n;
            Net.BroadcastState(box);
            return true;
        }
        return false;
    }

    private static bool IsVanillaShell(GrabbableObject item, AmmoKind kind) =>
        kind == AmmoKind.Shells && item is GunAmmo shell && shell.ammoType == Rules.VanillaShellAmmoId;
}
