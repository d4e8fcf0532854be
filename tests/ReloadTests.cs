/*
 * Tests reloading held guns from ammo boxes, the railgun's battery, saving and loading weapon and
 * box state, and the starting safety setting. Helpers spawn items into the local player's slots
 * and drive time and input through the engine: Wait steps 60 frames per simulated second, and Tap
 * holds a key for one frame. Reload timings are checked by asserting the state just before and
 * just after each expected moment. Each test ends with cleanup that releases inputs and empties
 * the player's slots, or destroys what it spawned, so later tests start with empty hands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace HazardPay.Tests;

/// <summary>Reloads from the ammo boxes carried, saves and loads, and the starting safety.</summary>
public class ReloadTests
{
    static PlayerControllerB Me => GameWorld.LocalPlayer;
    static string ReloadKey => Plugin.ReloadKey.Value;

    /// <summary>
    /// Rounds up, so a wait is never shorter than asked; 1.45 seconds is at least 87 frames.
    /// </summary>
    static void Wait(float seconds) => Engine.Run((int)Math.Ceiling(seconds * 60f));

    static void Tap(string path)
    {
        // The key is held for exactly one engine step, which is enough to trigger a single press.
        InputSystem.Press(path);
        Engine.Step();
        InputSystem.Release(path);
    }

    // Spawns the item by its name and puts it in the local player's hands (the slots fill in order).
    static T Give<T>(string name) where T : GrabbableObject
    {
        var item = (T)GameWorld.SpawnItem(name, Me.transform.position + Vector3.up);
        Engine.Step();
        // Fails the test at once if the item can't be picked up, such as when every slot is full.
        Assert.True(GameWorld.Give(item));
        return item;
    }

    static AmmoBox Box(AmmoKind k, int rounds)
    {
        var box = Give<AmmoBox>(Catalog.Name(k));
        box.Rounds = rounds;
        return box;
    }

    static T Gun<T>(WeaponKind k, int rounds) where T : GunItem
    {
        var gun = Give<T>(Catalog.Name(k));
        gun.Rounds = rounds;
        // Guns start with safety off so only the rounds vary; a test that needs safety on sets it
        // itself.
        gun.SafetyOn = false;
        Engine.Step();
        return gun;
    }

    static void Clean()
    {
        // Inputs are released first, in case a failed test left a key held.
        InputSystem.Release(ReloadKey);
        InputSystem.Release("<Mouse>/leftButton");
        for (int i = 0; i < Me.ItemSlots.Length; i++) Me.DestroyItemInSlot(i);
        Me.SwitchToItemSlot(0);
        Engine.Step();
    }

    [Fact]
    public void HandgunReloadTopsUpOrRefillsFromEmptyWithWhatTheBoxesHold()
    {
        Session.Start();
        try
        {
            var box = Box(AmmoKind.Pistol, 30);
            var gun = Gun<PistolItem>(WeaponKind.Handgun, 4);
            Tap(ReloadKey);
            // A top-up takes between 1.45 and 1.55 seconds: 4 + 7 = 11 rounds in the gun, and 30 -
            // 7 = 23 left in the box.
            Wait(1.45f);
            Assert.Equal(4, gun.Rounds);
            Wait(0.1f);
            Assert.Equal(11, gun.Rounds);
            Assert.Equal(23, box.Rounds);

            gun.Rounds = 0;
            box.Rounds = 5;
            Tap(ReloadKey);
            // A reload from empty takes longer, between 1.85 and 1.95 seconds, and the box holds
            // only 5, so all 5 go in.
            Wait(1.85f);
            Assert.Equal(0, gun.Rounds);
            Wait(0.1f);
            Assert.Equal(5, gun.Rounds);
            // The emptied box is destroyed, which Unity's == null check reports, and its slot is
            // freed.
            Assert.True(box == null);
            Assert.Null(Me.ItemSlots[0]);
        }
        finally { Clean(); }
    }

    [Fact]
    public void PumpLoadsShellByShellFromBoxesAndVanillaShellsAndTheTriggerOrKeyCancels()
    {
        Session.Start();
        try
        {
            var shell = Give<GunAmmo>("Ammo");
            var box = Box(AmmoKind.Shells, 4);
            var pump = Gun<PumpItem>(WeaponKind.Pump, 0);
            Tap(ReloadKey);
            // The first shell arrives between 1.15 and 1.25 seconds and comes from the vanilla
            // shell, which is used up while the box still holds 4.
            Wait(1.15f);
            Assert.Equal(0, pump.Rounds);
            Wait(0.1f);
            Assert.Equal(1, pump.Rounds);
            Assert.True(shell == null);
            Assert.Equal(4, box.Rounds);
            Wait(0.5f);
            // Half a second later the next shell comes from the box: 2 in the pump, 3 in the box.
            Assert.Equal((2, 3), (pump.Rounds, box.Rounds));

            // A second tap of the key stops the loading, so a further second adds nothing.
            Tap(ReloadKey);
            Wait(1f);
            Assert.Equal(2, pump.Rounds);

            pump.SafetyOn = true;
            Tap(ReloadKey);
            Wait(0.5f);
            // The trigger also cancels, pressed half a second in, before any shell has gone in.
            Tap("<Mouse>/leftButton");
            Wait(1f);
            Assert.Equal((2, 3), (pump.Rounds, box.Rounds));

            pump.Rounds = 4;
            Tap(ReloadKey);
            Wait(2f);
            // From 4, two seconds load two shells from the box: 6 in the pump and 3 - 2 = 1 in the
            // box.
            Assert.Equal((6, 1), (pump.Rounds, box.Rounds));
        }
        finally { Clean(); }
    }

    [Fact]
    public void SniperTakesAClipFromEmptyWithFiveElseRoundByRound()
    {
        Session.Start();
        try
        {
            var box = Box(AmmoKind.Rifle, 7);
            var rifle = Gun<SniperItem>(WeaponKind.Sniper, 0);
            Tap(ReloadKey);
            // With 7 in the box, an empty rifle takes a clip of five after 2.35 to 2.45 seconds,
            // leaving 2.
            Wait(2.35f);
            Assert.Equal(0, rifle.Rounds);
            Wait(0.1f);
            Assert.Equal(5, rifle.Rounds);
            Assert.Equal(2, box.Rounds);

            rifle.Rounds = 0;
            // With only 2 left, it loads round by round: the first by 0.6 seconds, the second 0.55
            // seconds later, and then the box is gone.
            Tap(ReloadKey);
            Wait(0.6f);
            Assert.Equal(1, rifle.Rounds);
            Wait(0.55f);
            Assert.Equal(2, rifle.Rounds);
            Assert.True(box == null);
        }
        finally { Clean(); }
    }

    [Fact]
    public void RailgunHasNoReloadItsBatteryIsItsAmmunition()
    {
        Session.Start();
        try
        {
            // One box of each ammo kind, to show the railgun takes from none of them.
            var boxes = Catalog.Ammo.Select(k => Box(k, 5)).ToList();
            var rail = Gun<RailgunItem>(WeaponKind.Railgun, 0);
            // After this state the gun reports 1 round with a battery charge of 0.25, and a reload
            // changes neither.
            rail.SetState(250, 0);
            Assert.Equal(1, rail.Rounds);
            Tap(ReloadKey);
            Wait(3f);
            Assert.Equal(1, rail.Rounds);
            Assert.Equal(0.25f, rail.insertedBattery.charge);
            Assert.All(boxes, b => Assert.Equal(5, b.Rounds));
        }
        finally { Clean(); }
    }

    static T Spawn<T>(string name, float x = 0f) where T : GrabbableObject
    {
        // The x offset gives each item its own position, so save entries can be matched back to
        // items by position.
        var item = (T)GameWorld.SpawnItem(name, Me.transform.position + new Vector3(x, 1f, 0f));
        Engine.Step();
        return item;
    }

    static void Destroy(params Component[] items)
    {
        foreach (var i in items) UnityEngine.Object.Destroy(i.gameObject);
        Engine.Step();
    }

    [Fact]
    public void WeaponsAndBoxesSaveAndLoadTheirStateAndStartKeepsIt()
    {
        Session.Start();
        var pistol = Spawn<PistolItem>(Catalog.Name(WeaponKind.Handgun), -1f);
        var pump = Spawn<PumpItem>(Catalog.Name(WeaponKind.Pump), -0.5f);
        var rail = Spawn<RailgunItem>(Catalog.Name(WeaponKind.Railgun), 0.5f);
        var box = Spawn<AmmoBox>(Catalog.Name(AmmoKind.Rifle), 1f);
        (pistol.Rounds, pistol.SafetyOn, pump.Rounds, pump.SafetyOn, box.Rounds) = (3, true, 2, false, 7);
        rail.SetState(500, 1);
        GrabbableObject[] items = { pistol, pump, rail, box };
        var all = GameWorld.Save();
        var saved = items.Select(i => all.Single(s => s.Position == i.transform.position)).ToList();
        // The originals are destroyed before loading, so only the loaded copies remain, in the
        // same order as saved.
        Destroy(items);
        var loaded = GameWorld.Load(saved);
        Engine.Step();
        try
        {
            // The railgun's saved data must hold both values passed to SetState.
            Assert.Equal(500 | 0x10000, saved[2].Data);
            var (p2, u2, r2, b2) = ((PistolItem)loaded[0], (PumpItem)loaded[1], (RailgunItem)loaded[2], (AmmoBox)loaded[3]);
            Assert.Equal((3, true), (p2.Rounds, p2.SafetyOn));
            Assert.Equal((2, false), (u2.Rounds, u2.SafetyOn));
            Assert.Equal((2, true, 0.5f), (r2.Rounds, r2.SafetyOn, r2.insertedBattery.charge));
            Assert.Equal(7, b2.Rounds);
        }
        finally { Destroy(loaded.ToArray()); }
    }

    [Fact]
    public void StartingSafetyFollowsTheSettingForNewGunsAndVanillaShotgunsAndReachesAJoiningClient()
    {
        Session.Start();
        var setting = Plugin.GunsStartWithSafetyOff;
        bool was = setting.Value;
        var nm = NetworkManager.Singleton;
        var made = new List<GrabbableObject>();
        // Records every spawned item so the finally block can destroy them all, whether the test
        // passed or not.
        T New<T>(string name, float x) where T : GrabbableObject { var i = Spawn<T>(name, x); made.Add(i); return i; }
        try
        {
            setting.Value = false;
            var onGun = New<PumpItem>(Catalog.Name(WeaponKind.Pump), -1f);
            var onShotgun = New<ShotgunItem>("Shotgun", -0.5f);
            setting.Value = true;
            var offGun = New<PumpItem>(Catalog.Name(WeaponKind.Pump), 0.5f);
            var offShotgun = New<ShotgunItem>("Shotgun", 1f);
            // With the setting off, new guns and vanilla shotguns spawn with safety on; with it
            // on, they spawn with safety off.
            Assert.Equal((true, true, false, false), (onGun.SafetyOn, onShotgun.safetyOn, offGun.SafetyOn, offShotgun.safetyOn));

            // Scrap kept from an earlier round (loaded without data) stays on, whatever the setting;
            // a saved shotgun loads with its own safety, off or on.
            offShotgun.shellsLoaded = 1;
            var saves = GameWorld.Save();
            var saved = new[] { offShotgun, onShotgun }.Select(g => saves.Single(s => s.Position == g.transform.position));
            // An entry with only a name stands for scrap kept without saved data; it is made[4],
            // and the two saved shotguns follow as made[5] and made[6].
            made.AddRange(GameWorld.Load(new[] { new GameWorld.SavedItem { ItemName = "Shotgun" } }));
            // The setting is flipped before loading, so any safety that matches the save must come
            // from the save, not the setting.
            setting.Value = false;
            made.AddRange(GameWorld.Load(saved.ToArray()));
            var (kept, loaded, loadedOn) = ((ShotgunItem)made[4], (ShotgunItem)made[5], (ShotgunItem)made[6]);
            Assert.True(kept.safetyOn);
            Assert.Equal((false, 1, true), (loaded.safetyOn, loaded.shellsLoaded, loadedOn.safetyOn));

            ulong id = onShotgun.NetworkObjectId;
            // The host's sync bytes for a safety-on shotgun are replayed to a client spawn with
            // the same id, which must also show safety on.
            byte[] sync = onShotgun.NetworkObject.WriteSync();
            Session.Rejoin(nm, false);
            var joined = UnityEngine.Object.Instantiate(GameWorld.PrefabFor("Shotgun"));
            joined.SetActive(true);
            joined.GetComponent<NetworkObject>().SpawnAsClient(id, sync);
            Assert.True(joined.GetComponent<ShotgunItem>().safetyOn);
        }
        finally
        {
            setting.Value = was;
            Destroy(made.Where(i => i != null).ToArray());
            // Rehosts only if the test got as far as the client rejoin.
            if (!nm.IsServer) Session.Rejoin(nm, true);
        }
    }
}
