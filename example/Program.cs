// The host's part, played by the stand-ins: BepInEx loads LethalLib, the optional plug-ins named on
// the command line (all by default) and this plugin; the game builds its menu and ship, hosts a
// session and runs frames; the log is printed as it goes.
using System;
using System.IO;
using System.Linq;

namespace HazardPay.Example;

public static class Host
{
    public static readonly string[] Optional = { "inpututils", "modmenu", "modelreplacement", "newship" };

    static Type PluginType(string name) => name switch
    {
        "inpututils" => typeof(LethalCompanyInputUtils.LethalCompanyInputUtilsPlugin),
        "modmenu" => typeof(ModMenu.ModMenuPlugin),
        "modelreplacement" => typeof(ModelReplacement.ModelReplacementPlugin),
        "newship" => typeof(NewShip.NewShipPlugin),
        _ => throw new ArgumentException($"unknown plug-in '{name}'; choose from {string.Join(", ", Optional)}"),
    };

    /// <summary>Loads the plug-ins into a BepInEx folder under root and starts the menu scene.</summary>
    public static void Load(string root, params string[] optional)
    {
        BepInEx.Paths.SetRoot(root);
        var types = new[] { typeof(HazardPay.Plugin), typeof(LethalLib.Plugin) }
            .Concat(optional.Select(PluginType)).ToArray();
        BepInEx.Bootstrap.Chainloader.Load(types);
        GameWorld.BuildMenu();
        UnityEngine.Engine.Step();
    }

    /// <summary>Hosts a session on the ship and runs a second of frames.</summary>
    public static void HostOnShip()
    {
        Unity.Netcode.NetworkManager.Singleton.StartHost();
        GameWorld.BuildShip();
        UnityEngine.Engine.Run(60);
    }

    /// <summary>Arguments: the optional plug-ins to load (all by default), and "--root DIR" for an
    /// existing BepInEx folder (a fresh one by default).</summary>
    public static int Main(string[] args)
    {
        BepInEx.Logging.Logger.Echo = true;
        var root = Path.Combine(Path.GetTempPath(), "hazardpay-example");
        int at = Array.IndexOf(args, "--root");
        if (at >= 0 && at + 1 < args.Length)
        {
            root = args[at + 1];
            args = args.Where((_, i) => i != at && i != at + 1).ToArray();
        }
        else if (Directory.Exists(root)) Directory.Delete(root, true);
        Load(root, args.Length > 0 ? args : Optional);
        HostOnShip();
        return 0;
    }
}
