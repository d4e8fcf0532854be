/*
 * Drives the host player's gun keys through simulated input, one engine frame at a time, and
 * checks what they change on the gun, the camera, the HUD tips and the on-screen canvases. Each
 * test starts a session, puts a weapon in hand with Hold, presses or taps key paths and steps the
 * engine before asserting. Every test ends in a finally block that puts back what it changed and
 * then calls Clean, so the next test starts with no keys down and empty slots. Config values,
 * binding overrides and player flags are shared static state, so each one set here is reset there.
 */
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace HazardPay.Tests;

/// <summary>The gun keys, aim and scope, recoil and the on-screen aids, from the host player's keys.</summary>
public class KeysTests
{
    /// <summary>
    /// Input paths the tests press; they match the bindings the config gives the aim, safety and
    /// reload actions, as the loading test asserts.
    /// </summary>
    const string Trigger = "<Mouse>/leftButton", AimKey = "<Mouse>/rightButton", SafetyKey = "<Keyboard>/q", ReloadKey = "<Keyboard>/r";
    static PlayerControllerB Me => GameWorld.LocalPlayer;
    static HUDManager Hud => HUDManager.Instance;
    /// <summary>
    /// Harmony field reference to the player's private cameraUp field; it returns a ref, so the
    /// recoil test reads the view pitch through it and writes the saved value back in its finally
    /// block.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerControllerB, float> CameraUp = AccessTools.FieldRefAccess<PlayerControllerB, float>("cameraUp");

    /// <summary>
    /// Spawns the item one metre above the player and steps a frame so it exists before Give, then
    /// steps again so the equip has run before the caller checks anything; the Give assertion fails
    /// the test if no slot takes the item.
    /// </summary>
    static T Hold<T>(string name) where T : GrabbableObject
    {
        var item = (T)GameWorld.SpawnItem(name, Me.transform.position + Vector3.up);
        Engine.Step();
        Assert.True(GameWorld.Give(item));
        Engine.Step();
        return item;
    }

    static T Hold<T>(WeaponKind k) where T : GrabbableObject => Hold<T>(Catalog.Name(k));

    /// <summary>
    /// Press and release land on separate frames, so handlers see the press on one frame and the
    /// release on the next, as a real tap would arrive.
    /// </summary>
    static void Tap(string path)
    {
        InputSystem.Press(path);
        Engine.Step();
        InputSystem.Release(path);
        Engine.Step();
    }

    // Lets go of every key, ends the aim and destroys what is in hand.
    static void Clean()
    {
        // Also releases the pad left trigger that the vanilla-key test taps; three frames let the
        // releases and the end of the aim be processed before the slots are emptied.
        foreach (var key in new[] { Trigger, AimKey, SafetyKey, ReloadKey, "<Gamepad>/leftTrigger" }) InputSystem.Release(key);
        Engine.Run(3);
        for (int i = 0; i < Me.ItemSlots.Length; i++) Me.DestroyItemInSlot(i);
        Engine.Step();
    }

    /// <summary>
    /// Searches all canvases, inactive ones included, because a hidden aid is switched off rather
    /// than destroyed; First throws if no canvas has the name.
    /// </summary>
    static GameObject Aid(string name) =>
        Object.FindObjectsOfType<Canvas>(true).Select(c => c.gameObject).First(g => g.name == name);

    [Fact]
    public void TheSafetyKeyFlipsTheSafetyOnceAndTheTriggerThenDryClicks()
    {
        Session.Start();
        var gun = Hold<PistolItem>(WeaponKind.Handgun);
        try
        {
            Assert.False(gun.SafetyOn);
            Tap(SafetyKey);
            Assert.True(gun.SafetyOn);
            Assert.Contains("Safety ON : [Q]", Hud.ControlTips.Last());

            // With the safety on, a trigger press shows a tip naming the safety key and leaves the
            // magazine at its full 11 rounds.
            InputSystem.Press(Trigger);
            Engine.Step();
            Assert.Equal("The safety is on: [Q].", Hud.Tips.Last().Body);
            Assert.Equal(11, gun.Rounds);
            InputSystem.Release(Trigger);

            // On a pad the safety is the item's own left press, even when the gun's key is bound there too.
            StartOfRound.Instance.localPlayerUsingController = true;
            // The gun's safety action is bound to the same shoulder button, so both paths could
            // react; the safety going from on to off after the single tap shows it flipped once,
            // not twice.
            GunKeys.Safety.ApplyBindingOverride(0, "<Gamepad>/leftShoulder");
            Engine.Step();
            Tap("<Gamepad>/leftShoulder");
            Assert.False(gun.SafetyOn);
        }
        finally
        {
            // Controller mode and the binding override are global, so they are undone before
            // Clean.
            StartOfRound.Instance.localPlayerUsingController = false;
            GunKeys.Safety.RemoveAllBindingOverrides();
            Clean();
        }
    }

    [Fact]
    public void TheAimKeyAimsEasesTheViewScalesTheLookAndDropsOnSprintOrMenu()
    {
        Session.Start();
        var gun = Hold<PistolItem>(WeaponKind.Handgun);
        var settings = IngamePlayerSettings.Instance.settings;
        int sensitivity = settings.lookSensitivity;
        try
        {
            // Aimed, a sensitivity of 20 becomes 15 (20 × 0.75, the aimed mouse sensitivity in the
            // config); the stored setting stays 20, so the scale reaches only the value the look
            // code uses, recorded in LastLookSensitivity.
            settings.lookSensitivity = 20;
            InputSystem.Press(AimKey);
            // Thirty frames let the field of view ease down to its aimed 52, checked to one
            // decimal place.
            Engine.Run(30);
            Assert.True(gun.Aiming);
            Assert.Equal(52f, Me.gameplayCamera.fieldOfView, 1);
            Assert.Equal(15, Me.LastLookSensitivity);
            Assert.Equal(20, settings.lookSensitivity);

            // Sprinting and an open quick menu each drop the aim while they last; closing the menu
            // with the key still held brings the aim back on the next frame.
            Me.isSprinting = true;
            Engine.Step();
            Assert.False(gun.Aiming);
            Me.isSprinting = false;
            Me.quickMenuManager.isMenuOpen = true;
            Engine.Step();
            Assert.False(gun.Aiming);
            Me.quickMenuManager.isMenuOpen = false;
            Engine.Step();
            Assert.True(gun.Aiming);
            InputSystem.Release(AimKey);
            Engine.Step();
            Assert.False(gun.Aiming);

            // In toggle mode one tap starts the aim and it stays on after the key is released; a
            // second tap ends it.
            Plugin.AimHoldToggle.Value = true;
            Tap(AimKey);
            Engine.Run(5);
            Assert.True(gun.Aiming);
            Tap(AimKey);
            Assert.False(gun.Aiming);
        }
        finally
        {
            // Puts back the live game settings and player flags this test changed.
            settings.lookSensitivity = sensitivity;
            Plugin.AimHoldToggle.Value = false;
            Me.isSprinting = Me.quickMenuManager.isMenuOpen = false;
            Clean();
        }
    }

    [Fact]
    public void TheSniperScopeShowsItsOverlayHidesRifleAndArmsAndSlowsOnlyThatUpdate()
    {
        Session.Start();
        var gun = Hold<SniperItem>(WeaponKind.Sniper);
        // Kept to show that the scope slows only the speed used for that frame: LastMovementSpeed
        // is 0.6 of it while the field itself is unchanged, and it is back to full once the scope
        // is down.
        float speed = Me.movementSpeed;
        // Every renderer of the rifle plus the first-person arms; scoping forces each one's
        // rendering off and lowering the scope clears the flag on each.
        var shown = gun.GetComponentsInChildren<Renderer>().Append(Me.thisPlayerModelArms).ToArray();
        try
        {
            InputSystem.Press(AimKey);
            Engine.Run(3);
            Assert.True(Aid("HazardPay.ScopeOverlay").activeSelf);
            Assert.False(Aid("HazardPay.Crosshair").activeSelf);
            Assert.All(shown, r => Assert.True(r.forceRenderingOff));
            Assert.Equal(speed * 0.6f, Me.LastMovementSpeed, 4);
            Assert.Equal(speed, Me.movementSpeed);

            InputSystem.Release(AimKey);
            Engine.Run(3);
            Assert.False(Aid("HazardPay.ScopeOverlay").activeSelf);
            Assert.True(Aid("HazardPay.Crosshair").activeSelf);
            Assert.All(shown, r => Assert.False(r.forceRenderingOff));
            Assert.Equal(speed, Me.LastMovementSpeed);
        }
        finally { Clean(); }
    }

    [Fact]
    public void WhileAGunIsHeldItsKeysReachNoVanillaActionPingScanOrFurnitureRotation()
    {
        Session.Start();
        var build = ShipBuildModeManager.Instance;
        var furniture = new GameObject("TestFurniture").AddComponent<PlaceableShipObject>();
        var gun = Hold<PistolItem>(WeaponKind.Handgun);
        int scans = Hud.PingScans;
        // Enters build mode on the test furniture, holds the reload key for three frames, cancels,
        // and returns how many degrees the ghost turned; zero means the key never reached the
        // furniture rotation.
        float Turned()
        {
            build.EnterBuildMode(furniture);
            var from = build.ghostObject.rotation;
            InputSystem.Press(ReloadKey);
            Engine.Run(3);
            InputSystem.Release(ReloadKey);
            build.CancelBuildMode();
            return Quaternion.Angle(from, build.ghostObject.rotation);
        }
        try
        {
            // The safety key put on each vanilla key in turn.
            foreach (var key in new[] { SafetyKey, "<Keyboard>/e", "<Keyboard>/g", "<Keyboard>/z", "<Keyboard>/x", "<Keyboard>/1", "<Keyboard>/2", Trigger })
            {
                // Each key in the loop is bound to the safety in turn, the trigger and the
                // safety's own key included, and none of them may run a vanilla handler while the
                // gun is held.
                GunKeys.Safety.ApplyBindingOverride(0, key);
                Me.HandlersRun.Clear();
                Tap(key);
                Assert.Empty(Me.HandlersRun);
            }
            GunKeys.Safety.RemoveAllBindingOverrides();
            // The magazine still at 11 shows no tap in the loop spent a round.
            Assert.False(gun.SafetyOn);
            Assert.Equal(11, gun.Rounds);
            // With the override gone, Z is no gun key, so only the vanilla inspect handler runs.
            Tap("<Keyboard>/z");
            Assert.Equal(new[] { "InspectItem_performed" }, Me.HandlersRun);

            // With the gun held, neither the aim key nor the pad left trigger adds a ping scan,
            // and the reload key leaves the furniture unturned.
            Tap(AimKey);
            Tap("<Gamepad>/leftTrigger");
            Assert.Equal(scans, Hud.PingScans);
            Assert.Equal(0f, Turned());

            // With empty hands the same keys reach the vanilla actions again: Q runs the item
            // secondary use, right click adds one ping scan and R turns the furniture by more than
            // a degree.
            Clean();
            Me.HandlersRun.Clear();
            Tap(SafetyKey);
            Assert.Contains("ItemSecondaryUse_performed", Me.HandlersRun);
            Tap(AimKey);
            Assert.Equal(scans + 1, Hud.PingScans);
            Assert.True(Turned() > 1f);
        }
        finally
        {
            GunKeys.Safety.RemoveAllBindingOverrides();
            build.CancelBuildMode();
            Object.Destroy(furniture.gameObject);
            Clean();
        }
    }

    [Fact]
    public void ControlTipsNameTheBoundKeysFromTheConfigAndFromInputUtils()
    {
        Session.Start();
        var gun = Hold<PistolItem>(WeaponKind.Handgun);
        // Saved so the finally block can restore the config-bound actions after Init swaps them
        // for the InputUtils ones.
        var (aim, safety, reload) = (GunKeys.Aim, GunKeys.Safety, GunKeys.Reload);
        try
        {
            // Three tip lines: fire with the magazine count over its capacity, aim, then reload
            // with its count beside the safety state, each key shown in display form such as LMB
            // or R.
            Assert.Equal(new[] { "Fire (11/11) : [LMB]", "Aim : [Right click]", "Reload (0) : [R]   Safety off : [Q]" }, Hud.ControlTips);

            // Init with InputUtils marked loaded makes GunKeys use the InputUtils actions, so an
            // override there (reload on T) shows in the tips, which the safety tap refreshes; the
            // second tap turns the safety back off.
            Plugin.InputUtilsLoaded = true;
            GunKeys.Init();
            Assert.Same(GunInputs.Instance.Safety, GunKeys.Safety);
            GunInputs.Instance.Reload.ApplyBindingOverride(0, "<Keyboard>/t");
            Tap(SafetyKey);
            Assert.Equal(new[] { "Fire (11/11) : [LMB]", "Aim : [Right click]", "Reload (0) : [T]   Safety ON : [Q]" }, Hud.ControlTips);
            Tap(SafetyKey);
        }
        finally
        {
            GunInputs.Instance.Reload.RemoveAllBindingOverrides();
            // Disables the InputUtils action asset so its actions stop reading input after this
            // test.
            GunInputs.Instance.Asset.Disable();
            Plugin.InputUtilsLoaded = false;
            (GunKeys.Aim, GunKeys.Safety, GunKeys.Reload) = (aim, safety, reload);
            Clean();
        }
    }

    [Fact]
    public void AShotKicksTheViewByTheSettingLessWhenAimedAndNotAtTheTerminalOrDead()
    {
        Session.Start();
        var gun = Hold<PistolItem>(WeaponKind.Handgun);
        var model = gun.transform.Find("Model");
        var hip = model.localPosition;
        float up = CameraUp(Me);
        var cam = Me.gameplayCamera.transform;
        // Presses the trigger, runs the optional busy action before the frame so the shot frame
        // sees it, and returns how much cameraUp fell during that single frame.
        float Kick(System.Action busy = null)
        {
            float before = CameraUp(Me);
            InputSystem.Press(Trigger);
            busy?.Invoke();
            Engine.Step();
            InputSystem.Release(Trigger);
            return before - CameraUp(Me);
        }
        try
        {
            Engine.Run(120);
            // At recoil strength 1 a hip shot lowers cameraUp by 1.8, checked to three decimals;
            // at strength 0 it lowers it by nothing.
            Assert.Equal(1.8f, Kick(), 3);
            Plugin.RecoilStrength.Value = 0f;
            Engine.Run(60);
            Assert.Equal(0f, Kick());
            Plugin.RecoilStrength.Value = 1f;

            InputSystem.Press(AimKey);
            Engine.Run(60);
            // The cross product of the camera's forward and the direction to the model is near
            // zero only when the two are parallel, so the aimed model sits on the line of sight.
            Assert.True(Vector3.Cross(cam.forward, model.position - cam.position).magnitude < 0.005f);
            // Aimed, the kick is 0.7 of the hip kick: 1.8 × 0.7 = 1.26.
            Assert.Equal(1.8f * 0.7f, Kick(), 3);
            InputSystem.Release(AimKey);
            Engine.Run(60);
            // Sixty frames after the aim ends, the model is back within a millimetre of its saved
            // hip position.
            Assert.True((model.localPosition - hip).magnitude < 0.001f);

            // In the terminal or dead, the shot gives no kick, and after 60 more frames cameraUp
            // still equals its value from before the press, so no recoil arrives late either.
            foreach (var busy in new System.Action[] { () => Me.inTerminalMenu = true, () => Me.isPlayerDead = true })
            {
                float before = CameraUp(Me);
                Assert.Equal(0f, Kick(busy));
                Me.inTerminalMenu = Me.isPlayerDead = false;
                Engine.Run(60);
                Assert.Equal(before, CameraUp(Me), 3);
            }
        }
        finally
        {
            Plugin.RecoilStrength.Value = 1f;
            Me.inTerminalMenu = Me.isPlayerDead = false;
            // Writes the saved pitch back through the field reference.
            CameraUp(Me) = up;
            Clean();
        }
    }

    [Fact]
    public void TheCrosshairShowsWithAWeaponInHandAndTheRailMeterWithTheRailgun()
    {
        Session.Start();
        try
        {
            Hold<PistolItem>(WeaponKind.Handgun);
            // The crosshair canvas is looked up once and reused: it shows for a weapon, hides when
            // its config is off or when an ammo box is in hand, and shows with the rail meter for
            // the railgun.
            var cross = Aid("HazardPay.Crosshair");
            Assert.True(cross.activeSelf);
            Plugin.Crosshair.Value = false;
            Engine.Step();
            Assert.False(cross.activeSelf);
            Plugin.Crosshair.Value = true;
            Clean();
            Hold<AmmoBox>(Catalog.Name(AmmoKind.Pistol));
            Assert.False(cross.activeSelf);
            Clean();

            Hold<RailgunItem>(WeaponKind.Railgun);
            var meter = Aid("HazardPay.RailMeter");
            Assert.True(meter.activeSelf && cross.activeSelf);
            // The rail meter has its own config switch, checked one frame after it changes.
            Plugin.RailMeter.Value = false;
            Engine.Step();
            Assert.False(meter.activeSelf);
        }
        finally
        {
            Plugin.Crosshair.Value = Plugin.RailMeter.Value = true;
            Clean();
        }
    }
}
