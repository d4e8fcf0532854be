using System;
using System.IO;
using HazardPay.Example;
using Xunit;

// The plugin keeps its session in statics, so the tests share one load and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HazardPay.Tests;

/// <summary>
/// Loads the plugin once, as the example does, without InputUtils and with a config file written
/// by version 0.1.13, then hosts a session on the ship.
/// </summary>
internal static class Session
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "hazardpay-tests-" + Guid.NewGuid().ToString("N"));
    internal static string ConfigPath => Path.Combine(Root, "config", PluginInfo.Guid + ".cfg");

    internal const string OldConfig =
        "## Settings file was created by plugin Dalbedex's Weapons v0.1.13\n\n" +
        "[Keys (without InputUtils)]\n\nReload key = <Mouse>/middleButton\n\n" +
        "[Store (host)]\n\nSidearm price = 250\n";

    static Session()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, OldConfig);
        Host.Load(Root, "modmenu", "modelreplacement", "newship");
        Host.HostOnShip();
    }

    /// <summary>Makes sure the session is up.</summary>
    internal static void Start() { }

    /// <summary>
    /// Leaves the manager's session and starts the next one as host or client, with frames between,
    /// so the plugin sees the first end before the next begins.
    /// </summary>
    internal static void Rejoin(Unity.Netcode.NetworkManager manager, bool asHost)
    {
        manager.Shutdown();
        UnityEngine.Engine.Run(20);
        if (asHost) manager.StartHost();
        else manager.StartClient();
        UnityEngine.Engine.Run(20);
    }
}
