using System.Linq;
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace HazardPay;

// The gun's own keys, through InputUtils when it is installed and through an
// InputActionMap on the config keys when it is not.
internal static class GunKeys
{
    internal const string DefaultReload = "<Keyboard>/r"; // vanilla battery swap is r

    internal static InputAction Aim, Safety, Reload;

    internal static void Init()
    {
        if (Plugin.InputUtilsLoaded)
            try { FromInputUtils(); }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("HazardPay: InputUtils keys failed, using the config keys: " + e.Message);
                // Clearing Aim makes the fallback below rebuild all three actions, which replaces
                // any partial assignment.
                Aim = null;
            }

        if (Aim == null)
        {
            // Actions in this map start disabled until Enable(true) is called.
            InputActionMap map = new InputActionMap("JalriTor");
            Aim = map.AddAction("JalriTor.Aim", InputActionType.Button, Plugin.AimKey.Value);
            Safety = map.AddAction("JalriTor.Safety", InputActionType.Button, Plugin.SafetyKey.Value);
            Reload = map.AddAction("JalriTor.Reload", InputActionType.Button, Plugin.ReloadKey.Value);
        }
    }

    /// <summary>
    /// Keeping this method out of Init means InputUtils types are only resolved when this method
    /// runs, so Init still works without that library.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void FromInputUtils()
    {
        GunInputs io = GunInputs.Instance;
        Aim = io.Aim;
        Safety = io.Safety;
        Reload = io.Reload;
    }

    internal static void Enable(bool on)
    {
        foreach (InputAction a in new[] { Aim, Safety, Reload })
            if (a != null)
            {
                if (on)
                    a.Enable();
                else
                    a.Disable();
            }
    }

    internal static bool UsingController =>
        StartOfRound.Instance != null && StartOfRound.Instance.localPlayerUsingController;

    // Zoom (Aim in the keyboard config) on a keyboard, the vanilla Ping Scan on
    // a pad.
    internal static bool AimDown(bool pressEdge)
    {
        if (Aim != null && Aim.enabled)
        {
            // A gamepad press on Aim does not count here, because on a pad the aim comes from
            // PingScan.
            if (Aim.activeControl?.device is not Gamepad &&
                (pressEdge ? Aim.WasPressedThisFrame() : Aim.IsPressed()))
                return true;

            // activeControl is a single control, so every bound non-gamepad button is checked as
            // well.
            foreach (InputControl c in Aim.controls)
                if (c.device is not Gamepad &&
                    c is ButtonControl b && (pressEdge ? b.wasPressedThisFrame : b.isPressed))
                    return true;
        }

        InputAction ping = Vanilla("PingScan");
        return ping?.activeControl?.device is Gamepad &&
            (pressEdge ? ping.WasPressedThisFrame() : ping.IsPressed());
    }

    // A vanilla gameplay action by name.
    internal static InputAction Vanilla(string name) =>
        InputSystem.actions != null ? InputSystem.actions.FindAction(name) : null;

    // The gun in the local player's hand, or null.
    internal static GunItem HeldGun()
    {
        GameNetcodeStuff.PlayerControllerB p = GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController : null;
        return p != null && p.currentlyHeldObjectServer is GunItem g && !g.isPocketed ? g : null;
    }

    // Whether the control is bound to one of the gun's aim, safety or reload keys.
    internal static bool IsGunKey(InputAction.CallbackContext context) => IsGunKey(context.control);

    /// <summary>
    /// This compares control instances, so only the exact bound controls count as gun keys.
    /// </summary>
    internal static bool IsGunKey(InputControl control) => control != null &&
        ((Aim != null && Aim.controls.Contains(control)) ||
         (Safety != null && Safety.controls.Contains(control)) ||
         (Reload != null && Reload.controls.Contains(control)));
}

// Rebindable gun keys through InputUtils.
internal class GunInputs : LcInputActions
{
    internal static readonly GunInputs Instance = new GunInputs();

    [InputAction("<Mouse>/rightButton", Name = "Aim gun")]
    public InputAction Aim { get; set; }

    [InputAction("<Keyboard>/q", Name = "Gun safety")]
    public InputAction Safety { get; set; }

    [InputAction(GunKeys.DefaultReload, Name = "Reload gun")]
    public InputAction Reload { get; set; }
}
