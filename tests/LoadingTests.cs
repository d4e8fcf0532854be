/*
 * Checks how the plugin loads its config: the session's config file ends up with the reload key on
 * R and the gun actions bound from it, while a config whose header names a later version keeps the
 * middle-mouse reload.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace HazardPay.Tests;

public class LoadingTests
{
    [Fact]
    public void OldConfigMovesTheMiddleMouseReloadToRAndGunKeysComeFromTheConfig()
    {
        Session.Start();
        var text = File.ReadAllText(Session.ConfigPath);
        Assert.StartsWith("## Settings file was created by plugin Dalbedex's Weapons v0.1.18", text);
        Assert.Contains("Reload key = <Keyboard>/r", text);
        Assert.Contains("Friendly fire = On", text);
        Assert.Contains("Arc Rail price = 1100", text);
        Assert.Contains("Aimed mouse sensitivity = 0.75", text);

        Assert.Equal("<Keyboard>/r", GunKeys.Reload.bindings[0].path);
        Assert.Equal("<Mouse>/rightButton", GunKeys.Aim.bindings[0].path);
        Assert.Equal("<Keyboard>/q", GunKeys.Safety.bindings[0].path);
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.EndsWith("Dalbedex's Weapons 0.1.18 loaded (InputUtils not found)."));
    }

    [Fact]
    public void NewerConfigKeepsTheMiddleMouseReload()
    {
        var root = Path.Combine(Session.Root, "newer");
        var config = Path.Combine(root, "config", PluginInfo.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        File.WriteAllText(config, Session.OldConfig.Replace("v0.1.13", "v0.1.14"));

        var example = typeof(Example.Host).Assembly.Location;
        // Runs the example host as a child dotnet process on its own root, so the plugin loads
        // fresh from that config with InputUtils present; output is read to the end before
        // waiting, then the exit code, the load line and the file on disk are checked.
        var run = Process.Start(new ProcessStartInfo("dotnet", $"\"{example}\" --root \"{root}\" inpututils")
            { RedirectStandardOutput = true });
        var output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("0.1.18 loaded (InputUtils found).", output);
        Assert.Contains("Reload key = <Mouse>/middleButton", File.ReadAllText(config));
    }
}
