/*
 * Exercises the plugin's mod menu tab and how its items look. Menu rows spawn items ahead of the
 * player, send shared settings to clients, set local options and rebind keys, and rows refuse when
 * items are unbuilt, the player is dead or absent, or InputUtils owns the keys. Other tests cover
 * the Christmas dressing of bats and ammo boxes, the body animator override a held weapon wears,
 * the handgun's two-hand layer, the gun model's animator parameters, and guns held by a
 * replacement body. Rows are driven through MenuApi by label and option index, and each test puts
 * back the configs and objects it changed.
 */
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using ModMenu;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace HazardPay.Tests;

/// <summary>The mod menu tab, Christmas, the body and gun model animators, and ModelReplacementAPI.</summary>
public class MenuTests
{
    /// <summary>
    /// Tab is the label MenuApi finds the plugin's rows under.
    /// </summary>
    const string Tab = "Dalbedex's Weapons", AimKey = "<Mouse>/rightButton", Trigger = "<Mouse>/leftButton";
    static PlayerControllerB Me => GameWorld.LocalPlayer;

    static GrabbableObject Spawn(string name) => GameWorld.SpawnItem(name, Me.transform.position + Vector3.up);

    /// <summary>
    /// Neither Give's result is asserted nor a frame run after it; callers step themselves.
    /// </summary>
    static GrabbableObject Hold(WeaponKind k)
    {
        var item = Spawn(Catalog.Name(k));
        Engine.Step();
        GameWorld.Give(item);
        return item;
    }

    // Lets go of the keys and destroys what the local player carries.
    static void Clean()
    {
        InputSystem.Release(AimKey);
        InputSystem.Release(Trigger);
        for (int i = 0; i < Me.ItemSlots.Length; i++) Me.DestroyItemInSlot(i);
        // Selects slot 0 again after emptying, since the body animator test leaves the player on
        // slot 2.
        Me.SwitchToItemSlot(0);
        Engine.Step();
    }

    /// <summary>
    /// Decodes the last config message queued for that client; Last throws if none went out, so
    /// calling it also asserts that the setting was sent.
    /// </summary>
    static Settings.Values SentTo(ulong client) => Settings.Values.Read(new FastBufferReader(
        CustomMessagingManager.Outbox.Last(m => m.Name == "zenlebex.hazardpay.config" && m.To == client).Bytes, Allocator.Temp));

    [Fact]
    public void TabRowsSpawnItemsAheadAndSetTheSharedLocalKeyAndPriceSettings()
    {
        Session.Start();
        // The expected order is the fixed rows, then one price row per weapon and one per ammo
        // kind, each in catalog order.
        Assert.Equal(new[]
        {
            "Spawn weapon", "Spawn ammo", "Give gun rack", "Gun rack price", "Friendly fire", "Bat full swing stuns",
            "Guns start with safety off", "Show gun keys", "Aim key", "Reload key", "Safety key", "Aim key toggles aim",
            "Crosshair", "Railgun charge/heat meter", "Aimed mouse sensitivity", "Recoil", "Christmas", "Christmas test date",
        }.Concat(Catalog.Weapons.Select(k => Catalog.Name(k) + " price")).Concat(Catalog.Ammo.Select(k => Catalog.Name(k) + " price")),
            MenuApi.Rows(Tab).Select(r => r.Label));

        // 1.2 m ahead of the player and half a metre up.
        var ahead = Me.transform.position + Me.transform.forward * 1.2f + Vector3.up * 0.5f;
        // Choosing an option spawns that item at once and returns a message; Single on each type
        // shows that exactly one was made.
        Assert.Equal("spawned Bolt Rifle", MenuApi.Choose(Tab, "Spawn weapon", 3));
        Assert.Equal("spawned Rifle Rounds", MenuApi.Choose(Tab, "Spawn ammo", 2));
        var rifle = Object.FindObjectsOfType<SniperItem>().Single();
        var box = Object.FindObjectsOfType<AmmoBox>().Single(b => b.Kind == AmmoKind.Rifle);
        Assert.True(rifle.IsSpawned && box.IsSpawned);
        Assert.Equal((ahead, ahead), (rifle.transform.position, box.transform.position));
        // Both are destroyed and a frame run so they do not remain in the session.
        Object.Destroy(rifle.gameObject);
        Object.Destroy(box.gameObject);
        Engine.Step();

        // Client 7 must be connected for SentTo to find messages addressed to it.
        NetworkManager.Singleton.ConnectRemoteClient(7);
        try
        {
            // A shared row sets the config and goes to the clients; a tuning row edits a price.
            MenuApi.Choose(Tab, "Friendly fire", 1);
            // Option 1 of the friendly fire row is Reduced.
            Assert.Equal(FriendlyFire.Reduced, Plugin.FriendlyFireMode.Value);
            Assert.Equal(FriendlyFire.Reduced, SentTo(7).FriendlyFire);
            // The price typed as text reaches both the config sent to clients and the terminal's
            // buyable entry.
            MenuApi.Set(Tab, "Riot Pump price", "999");
            Assert.Equal(999, SentTo(7).WeaponPrices[WeaponKind.Pump]);
            Assert.Equal(999, Object.FindObjectOfType<Terminal>().buyableItemsList.Single(i => i.itemName == "Riot Pump").creditsWorth);
            // A local row sets its setting.
            Assert.Equal("crosshair off", MenuApi.Press(Tab, "Crosshair"));
            Assert.False(Plugin.Crosshair.Value);
            // A key row cycles its presets and rebinds the live action, wrapping back to the first.
            Assert.Equal("Reload key: Mouse 5", MenuApi.Press(Tab, "Reload key"));
            Assert.Equal("<Mouse>/forwardButton", GunKeys.Reload.bindings[0].effectivePath);
            Assert.Equal("Reload key: O", MenuApi.Press(Tab, "Reload key"));
            Assert.Equal("Reload key: R", MenuApi.Press(Tab, "Reload key"));
            Assert.Equal("<Keyboard>/r", GunKeys.Reload.bindings[0].effectivePath);
        }
        finally
        {
            // Friendly fire, the pump price and the crosshair are shared config, so they go back
            // to their defaults.
            Plugin.FriendlyFireMode.Value = FriendlyFire.On;
            Plugin.WeaponPrice[WeaponKind.Pump].Value = Rules.DefaultPrice(WeaponKind.Pump);
            Plugin.Crosshair.Value = true;
        }
    }

    [Fact]
    public void RowsBlockWithoutBuiltItemsAPlayerOrLifeAndKeyRowsBlockWithInputUtils()
    {
        Session.Start();
        int items = Object.FindObjectsOfType<HazardItem>().Length;
        // Built is a non-public static property, set through reflection to make the registry look
        // unbuilt; the finally sets it back to true.
        var built = typeof(Registry).GetProperty("Built", HarmonyLib.AccessTools.all);
        built.SetValue(null, false);
        try { Assert.Equal("items not built", MenuApi.Choose(Tab, "Spawn weapon", 0)); }
        finally { built.SetValue(null, true); }
        // Each blocked row returns its reason without spawning, which the unchanged item count
        // afterwards confirms.
        Me.isPlayerDead = true;
        try { Assert.Equal("you're dead", MenuApi.Choose(Tab, "Spawn ammo", 0)); }
        finally { Me.isPlayerDead = false; }
        var me = Me;
        // Clearing the game's local player controller makes the row see no player.
        GameNetworkManager.Instance.localPlayerController = null;
        try { Assert.Equal("not in a game", MenuApi.Choose(Tab, "Spawn weapon", 0)); }
        finally { GameNetworkManager.Instance.localPlayerController = me; }
        Assert.Equal(items, Object.FindObjectsOfType<HazardItem>().Length); // nothing spawned

        // With InputUtils loaded, key rows refuse and point to the game's controls menu, naming
        // the current key; the config value stays Q.
        Plugin.InputUtilsLoaded = true;
        try { Assert.Equal("InputUtils: rebind it in Settings > Controls (now Q)", MenuApi.Press(Tab, "Safety key")); }
        finally { Plugin.InputUtilsLoaded = false; }
        Assert.Equal("<Keyboard>/q", Plugin.SafetyKey.Value);
    }

    [Fact]
    public void ChristmasFollowsModeAndDateAndDressesBatsAndBoxesUntilItEnds()
    {
        Session.Start();
        // Model is the child each item's art sits under.
        var bat = Spawn(Catalog.Name(WeaponKind.Bat)).transform.Find("Model");
        var box = Spawn(Catalog.Name(AmmoKind.Shells)).transform.Find("Model");
        // The bat's art names the parts its overlay replaces; the placeholder's parts are not among them.
        var label = new GameObject("Bat_Label_Company").AddComponent<MeshRenderer>();
        label.transform.SetParent(bat, false);
        // The first child of each model; when dressed, the box part is hidden while the bat part
        // stays on, and the label the overlay replaces is hidden.
        var batPart = bat.GetChild(0).GetComponent<Renderer>();
        var boxPart = box.GetChild(0).GetComponent<Renderer>();
        // Dressed needs a child named Xmas with its renderer on; a missing child counts as
        // undressed.
        bool Dressed(Transform model) => model.Find("Xmas") is { } x && x.GetComponent<Renderer>().enabled;
        string Mode(int i) => MenuApi.Choose(Tab, "Christmas", i);
        string Date(int i) => MenuApi.Choose(Tab, "Christmas test date", i);
        try
        {
            // Option 2 of the test date is out of season and option 1 in season; with the mode at
            // its default the date alone decides, and dressing is added or removed with the
            // choice.
            Assert.StartsWith("test date 1 Feb: off", Date(2));
            Engine.Step();
            Assert.Null(bat.Find("Xmas"));
            Assert.StartsWith("test date 24 Dec: on", Date(1));
            Assert.True(Dressed(bat) && Dressed(box));
            Assert.Equal((false, true, false), (label.enabled, batPart.enabled, boxPart.enabled));

            // Pocketed, neither the overlay nor the model shows.
            GameWorld.Give(box.parent.GetComponent<GrabbableObject>());
            // Switching to slot 1 pockets the box, which Give put in slot 0.
            Me.SwitchToItemSlot(1);
            Assert.False(Dressed(box) || boxPart.enabled);
            Me.SwitchToItemSlot(0);
            Assert.True(Dressed(box));

            // Mode On forces Christmas even on the out-of-season date, Mode Off forces it off even
            // on the in-season one; turning off removes both overlays after a frame and re-enables
            // each renderer it had hidden.
            Assert.StartsWith("Christmas On: on", Mode(1));
            Assert.StartsWith("test date 1 Feb: on", Date(2));
            Assert.StartsWith("Christmas Off: off", Mode(2));
            Assert.StartsWith("test date 24 Dec: off", Date(1));
            Engine.Step();
            Assert.Null(bat.Find("Xmas"));
            Assert.Null(box.Find("Xmas"));
            Assert.True(label.enabled && batPart.enabled && boxPart.enabled);
        }
        finally
        {
            // Option 0 of each row returns the mode and the date to their defaults.
            Mode(0);
            Date(0);
            Object.Destroy(bat.parent.gameObject);
            Clean();
        }
    }

    [Fact]
    public void HeldWeaponPutsItsClipsOverTheBodyAnimatorCarryingItsStateAndPuttingAwayBringsItBack()
    {
        Session.Start();
        var body = Me.playerBodyAnimator;
        var own = body.runtimeAnimatorController;
        // Walking is set and its state started a quarter of the way in, so the checks can tell
        // whether an override carries the parameters and current state across.
        body.SetBool("Walking", true);
        body.Play("Walking", 0, 0.25f);
        string Worn()
        {
            // Asserts the body wears an override built directly on the player's own controller,
            // still walking, and returns the single clip whose name starts with HP_.
            var worn = Assert.IsType<AnimatorOverrideController>(body.runtimeAnimatorController);
            Assert.Same(own, worn.runtimeAnimatorController);
            Assert.True(body.GetBool("Walking") && body.GetCurrentAnimatorStateInfo(0).IsName("Walking"));
            return worn.animationClips.Single(c => c.name.StartsWith("HP_")).name;
        }
        try
        {
            Hold(WeaponKind.Pump);
            Engine.Step();
            Assert.Equal("HP_Pump_Body_HoldShotgun", Worn());
            // Another weapon's override is built on the player's own controller, not on the last override.
            Hold(WeaponKind.Bat);
            Engine.Step();
            Assert.Equal("HP_Bat_Body_HoldLungeShovel", Worn());

            // Slot 2 is empty, so selecting it puts both weapons away and the player's own
            // controller comes back with the walking state intact.
            Me.SwitchToItemSlot(2);
            Engine.Step();
            Assert.Same(own, body.runtimeAnimatorController);
            Assert.True(body.GetBool("Walking") && body.GetCurrentAnimatorStateInfo(0).IsName("Walking"));
        }
        finally
        {
            body.SetBool("Walking", false);
            body.Play("Idle", 0, 0f);
            Clean();
        }
    }

    [Fact]
    public void HandgunTwoHandLayerEasesUpWhileAimingAndBackDownAfter()
    {
        Session.Start();
        var body = Me.playerBodyAnimator;
        float Weight() => body.GetLayerWeight(body.GetLayerIndex("HoldingItemsBothHands"));
        try
        {
            Hold(WeaponKind.Handgun);
            Engine.Run(20);
            Assert.True(Weight() < 0.01f);
            // The weight eases: two frames after the aim starts it is partway (0.1 to 0.9), twenty
            // more bring it above 0.99, and the release runs the same ease back down.
            InputSystem.Press(AimKey);
            Engine.Run(2);
            Assert.InRange(Weight(), 0.1f, 0.9f);
            Engine.Run(20);
            Assert.True(Weight() > 0.99f);
            InputSystem.Release(AimKey);
            Engine.Run(2);
            Assert.InRange(Weight(), 0.1f, 0.9f);
            Engine.Run(20);
            Assert.True(Weight() < 0.01f);
        }
        finally { Clean(); }
    }

    [Fact]
    public void GunModelAnimatorGetsOnlyTheParametersItHasAndOnlyWhenTheyChange()
    {
        Session.Start();
        var gun = Spawn(Catalog.Name(WeaponKind.Handgun));
        // A controller with only Fire, Safety and Aim; Empty and Reloading are left out, so any
        // write to them would show as a count.
        var ctl = new RuntimeAnimatorController();
        ctl.parameters.Add(new AnimatorControllerParameter { name = "Fire", type = AnimatorControllerParameterType.Trigger });
        ctl.parameters.Add(new AnimatorControllerParameter { name = "Safety", type = AnimatorControllerParameterType.Bool });
        ctl.parameters.Add(new AnimatorControllerParameter { name = "Aim", type = AnimatorControllerParameterType.Bool });
        var anim = gun.transform.Find("Model").gameObject.AddComponent<Animator>();
        anim.runtimeAnimatorController = ctl;
        // Counts, for each name, how many recorded writes carried that parameter's hash.
        int[] Writes(params string[] names) => names.Select(n => anim.Writes.Count(id => id == Animator.StringToHash(n))).ToArray();
        try
        {
            Engine.Step();
            GameWorld.Give(gun);
            Engine.Run(10);
            // Written once on the floor and once more when taken in hand, then not again while unchanged.
            Assert.Equal(new[] { 2, 2, 0, 0 }, Writes("Safety", "Aim", "Empty", "Reloading"));
            InputSystem.Press(AimKey);
            Engine.Run(10);
            Assert.True(anim.GetBool("Aim"));
            InputSystem.Press(Trigger);
            Engine.Run(2);
            Assert.Equal(new[] { "Fire" }, anim.Triggered);
            // Aiming adds one Aim write (3) with Safety unchanged at 2, and the trigger fires Fire
            // once.
            Assert.Equal(new[] { 2, 3, 0 }, Writes("Safety", "Aim", "Empty"));
        }
        finally { Clean(); }
    }

    [Fact]
    public void ReplacementBodyPlacesTheGunThenTheLocalFirstPersonGunTakesItsShownPoseAgain()
    {
        Session.Start();
        // Remote player 8 holds a second handgun, so the local first-person case can be told apart
        // from another player's gun.
        var guest = GameWorld.AddRemotePlayer(8);
        var theirs = Spawn(Catalog.Name(WeaponKind.Handgun));
        var mine = Hold(WeaponKind.Handgun);
        GameWorld.Give(theirs, guest);
        BodyReplacementBase Body(PlayerControllerB p)
        {
            var body = p.gameObject.AddComponent<BodyReplacementBase>();
            body.controller = p;
            body.viewState.State = ViewState.FirstPerson;
            body.itemHolder = new GameObject("ReplacementHand").transform;
            body.itemHolder.position = p.transform.position + new Vector3(0.6f, 1f, 0.3f);
            return body;
        }
        var myBody = Body(Me);
        var theirBody = Body(guest);
        var cam = Me.gameplayCamera.transform;
        // Distance from the model to the point 0.35 m along the camera's forward, where the aimed
        // handgun sits.
        float OffSight() => Vector3.Distance(cam.position + cam.forward * 0.35f, mine.transform.Find("Model").position);
        try
        {
            InputSystem.Press(AimKey);
            Engine.Run(20);
            // The replacement's hand moves after the gun took its aimed pose in Update.
            myBody.itemHolder.position += Vector3.up * 0.2f;
            Engine.Step();
            // The gun root follows the moved hand, yet the first-person model is back on the sight
            // point in the same frame; the guest's gun follows its hand but keeps the prefab's
            // local model offset, so no aimed pose is applied to it.
            Assert.Equal(myBody.itemHolder.position, mine.transform.position);
            Assert.True(OffSight() < 0.001f);
            Assert.Equal(theirBody.itemHolder.position, theirs.transform.position);
            Assert.Equal(Registry.WeaponPrefabs[WeaponKind.Handgun].transform.Find("Model").localPosition,
                theirs.transform.Find("Model").localPosition);

            // In third person the local gun no longer takes the sight pose, so after the hand
            // moves its model ends more than 0.1 m off the sight point.
            myBody.viewState.State = ViewState.ThirdPerson;
            myBody.itemHolder.position += Vector3.up * 0.2f;
            Engine.Step();
            Assert.True(OffSight() > 0.1f);
        }
        finally
        {
            guest.DestroyItemInSlot(guest.currentItemSlot);
            foreach (var body in new[] { myBody, theirBody })
            {
                Object.Destroy(body.itemHolder.gameObject);
                Object.Destroy(body);
            }
            // The guest is taken out of play and parked 50 m below, spaced by its id.
            guest.isPlayerControlled = false;
            guest.transform.position = new Vector3(0f, -50f, guest.playerClientId * 3f);
            Clean();
        }
    }
}
