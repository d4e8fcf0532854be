/*
 * Identity constants for the BepInEx plugin attribute and the Harmony instance ID.
 */
namespace HazardPay;

public static class PluginInfo
{
    public const string Guid = "prirovan.jalritor";
    public const string Name = "Dalbedex's Weapons";
    public const string Version = "0.1.18";
}
