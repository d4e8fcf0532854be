/*
 * Drives the plugin's weapons through simulated mouse and keyboard input on the shared host
 * session. The tests check damage forces, stuns, friendly-fire hurt messages, the host's checks on
 * client shots, railgun charge and overheat, and how long visual effects last. Helpers place
 * enemies, guests and walls at offsets along +z from the player, and Wait turns seconds into
 * frames. Each test undoes its changes in a finally block through Clean and Leave, because the
 * session, the player and the plugin settings are shared statics.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace HazardPay.Tests;

/// <summary>The weapons in the host player's hands, used with the mouse on enemies, players and walls.</summary>
public class WeaponTests
{
    const string Trigger = "<Mouse>/leftButton";
    static PlayerControllerB Me => GameWorld.LocalPlayer;
    static Vector3 Eye => Me.gameplayCamera.transform.position;

    /// <summary>
    /// Rounds up to whole frames at 60 per second, so Wait(0.5f) runs 30 frames and Wait(2f) runs
    /// 120.
    /// </summary>
    static void Wait(float seconds) => Engine.Run((int)Math.Ceiling(seconds * 60f));

    /// <summary>
    /// Steps a frame on each side of Give, so the spawn and the pickup are both processed before
    /// the caller presses the trigger. A failed give fails the test here.
    /// </summary>
    static T Hold<T>(WeaponKind k) where T : GrabbableObject
    {
        var item = (T)GameWorld.SpawnItem(Catalog.Name(k), Me.transform.position + Vector3.up);
        Engine.Step();
        Assert.True(GameWorld.Give(item));
        Engine.Step();
        return item;
    }

    /// <summary>
    /// Hold length matters: the bat tests use 0.35 s and 0.1 s holds, and the railgun fires only
    /// after a long enough charge.
    /// </summary>
    static void Pull(float seconds)
    {
        InputSystem.Press(Trigger);
        Wait(seconds);
        InputSystem.Release(Trigger);
    }

    static void Press(string key) { InputSystem.Press(key); InputSystem.Release(key); }

    static EnemyAI Enemy(float ahead, float side = 0f, int hp = 100) =>
        GameWorld.SpawnEnemy("Target", Me.transform.position + new Vector3(side, 0f, ahead), hp);

    /// <summary>
    /// A 3 by 3 box collider on layer 8, centred at eye height and thin along z, so it stands
    /// across the line of fire.
    /// </summary>
    static GameObject Wall(float ahead, float thick)
    {
        var wall = new GameObject("TestWall") { layer = 8 };
        wall.transform.position = Eye + new Vector3(0f, 0f, ahead);
        wall.AddComponent<BoxCollider>().size = new Vector3(3f, 3f, thick);
        return wall;
    }

    static PlayerControllerB Guest(ulong id, float ahead, float side = 0f) =>
        GameWorld.AddRemotePlayer(id, Me.transform.position + new Vector3(side, 0f, ahead));

    /// <summary>
    /// Frees a guest: drops its item, gives up control, resets its id and health, and parks it 50
    /// units down, spaced by id. A null guest from an early failure is skipped.
    /// </summary>
    static void Leave(PlayerControllerB p)
    {
        if (p == null) return;
        if (p.currentlyHeldObjectServer != null) p.DestroyItemInSlot(p.currentItemSlot);
        p.isPlayerControlled = false;
        p.actualClientId = p.playerClientId;
        p.health = 100;
        p.transform.position = new Vector3(0f, -50f, p.playerClientId * 3f);
    }

    // Open ground north of the ship, facing away from it.
    static void GoOutside() => Me.transform.position = new Vector3(0f, 0f, 20f);

    // Empties the hands, removes what the test made, and once the recoil settles puts the player back.
    static void Clean(params Object[] things)
    {
        // Releasing first keeps a trigger left down by a failed assertion from firing into the
        // next test.
        InputSystem.Release(Trigger);
        if (Me.currentlyHeldObjectServer != null) Me.DestroyItemInSlot(Me.currentItemSlot);
        foreach (var t in things) Object.Destroy(t is Component c ? c.gameObject : t);
        Wait(2f);
        // The private cameraUp pitch is reset along with the camera angles, so leftover recoil
        // cannot tilt the next test's shots.
        HarmonyLib.AccessTools.Field(typeof(PlayerControllerB), "cameraUp").SetValue(Me, 0f);
        Me.gameplayCamera.transform.localEulerAngles = Vector3.zero;
        Me.transform.SetPositionAndRotation(GameWorld.PlayerStart, Quaternion.identity);
        Me.health = 100;
        Me.criticallyInjured = false;
        Plugin.FriendlyFireMode.Value = FriendlyFire.On;
        Plugin.BatStun.Value = true;
    }

    // The damage of each hurt message sent to the client.
    static int[] Hurts(ulong to) => CustomMessagingManager.Outbox.Where(m => m.Name == "zenlebex.hazardpay.hurt" && m.To == to)
        .Select(m => { new FastBufferReader(m.Bytes, Allocator.Temp).ReadValueSafe(out int d); return d; }).ToArray();

    /// <summary>
    /// Counts scene objects with exactly this name. The effect test uses it to watch effect objects
    /// appear and disappear.
    /// </summary>
    static int Count(string name) => Object.FindObjectsOfType<Transform>().Count(t => t.name == name);

    [Fact]
    public void BatFullSwingHitsHarderAndStunsSmallEnemiesByTheSettingQuickSwingDoesNot()
    {
        Session.Start();
        Hold<BatItem>(WeaponKind.Bat);
        var small = Enemy(1.5f, -0.4f, hp: 5);
        var big = Enemy(1.5f, 0.8f, hp: 10);
        try
        {
            Engine.Step();
            Pull(0.35f);
            Wait(0.8f);
            Pull(0.1f);
            Wait(0.8f);
            Plugin.BatStun.Value = false;
            Pull(0.35f);
            Wait(0.3f);
            // Forces 2, 1, 2 come from the full, quick and full swings. The 5 hp enemy has one 0.6
            // s stun, none came after the setting was turned off, and the 10 hp enemy has none.
            Assert.Equal(new[] { 2, 1, 2 }, small.HitsTaken.Select(h => h.Force));
            Assert.Equal(0.6f, small.Stuns.Single().Seconds);
            Assert.Empty(big.Stuns);
        }
        finally { Clean(small, big); }
    }

    [Fact]
    public void BatWallKeepsEnemiesOutAndOneSwingHurtsOnePlayerByTheFriendlyFireRule()
    {
        Session.Start();
        Hold<BatItem>(WeaponKind.Bat);
        var enemy = Enemy(1.5f);
        // The thin wall at 0.7 m sits between the player and the enemy at 1.5 m, and the swing
        // must not reach through it.
        var wall = Wall(0.7f, 0.1f);
        PlayerControllerB a = null, b = null;
        try
        {
            Engine.Step();
            Pull(0.35f);
            Wait(0.3f);
            Assert.Empty(enemy.HitsTaken);

            Object.Destroy(wall);
            Object.Destroy(enemy.gameObject);
            a = Guest(5, 1.3f, -0.3f);
            b = Guest(6, 1.3f, 0.6f);
            CustomMessagingManager.Outbox.Clear();
            Wait(0.5f);
            Pull(0.35f);
            Wait(0.8f);
            Plugin.FriendlyFireMode.Value = FriendlyFire.Reduced;
            Pull(0.1f);
            Wait(0.3f);
            // Two hurts in all across both guests: 25 with friendly fire on, then 8 with it
            // reduced. So each swing hurt only one of the two guests.
            Assert.Equal(new[] { 25, 8 }, Hurts(5).Concat(Hurts(6)));
        }
        finally { Clean(wall, enemy); Leave(a); Leave(b); }
    }

    [Fact]
    public void HandgunHitsTheFirstThingOnItsLineAndPlayersByTheFriendlyFireRule()
    {
        Session.Start();
        Hold<PistolItem>(WeaponKind.Handgun);
        var enemy = Enemy(2f);
        var guest = Guest(5, 3f);
        try
        {
            Engine.Step();
            CustomMessagingManager.Outbox.Clear();
            Pull(0.05f);
            // The enemy at 2 m stands in front of the guest at 3 m, so the enemy takes the shot
            // and no hurt message is sent.
            Assert.Equal(Rules.PistolForce, enemy.HitsTaken.Single().Force);
            Assert.Empty(Hurts(5));

            guest.transform.position = Me.transform.position + new Vector3(0f, 0f, 1f);
            Wait(0.3f);
            Pull(0.05f);
            Wait(0.3f);
            Plugin.FriendlyFireMode.Value = FriendlyFire.Off;
            Pull(0.05f);
            // The guest, moved in front of the enemy, takes 20 with friendly fire on. With it off
            // the guest still stops the bullet, because the enemy keeps a single hit, but no hurt
            // is sent.
            Assert.Equal(new[] { 20 }, Hurts(5));
            Assert.Single(enemy.HitsTaken);
        }
        finally { Clean(enemy); Leave(guest); }
    }

    [Fact]
    public void HostRefusesAClientsShotWithTheSafetyOnEmptyOrTooSoonAndSendsTheRealStateBack()
    {
        Session.Start();
        var guest = Guest(5, 0f, 2f);
        var gun = (PistolItem)GameWorld.SpawnItem(Catalog.Name(WeaponKind.Handgun), guest.transform.position + Vector3.up);
        Engine.Step();
        Assert.True(GameWorld.Give(gun, guest));
        var enemy = Enemy(2f, 2f);
        var cam = guest.gameplayCamera.transform;
        (int, int) Fire()
        {
            // Sends a fire message as client 5. It then decodes the host's latest reply to client
            // 5 as an int, an id, rounds left and safety.
            using var w = new FastBufferWriter(64, Allocator.Temp);
            w.WriteValueSafe(gun.NetworkObjectId); w.WriteValueSafe((ushort)1);
            w.WriteValueSafe(cam.position); w.WriteValueSafe(cam.forward); w.WriteValueSafe(false);
            CustomMessagingManager.Deliver("zenlebex.hazardpay.fire", 5, w.ToArray());
            var r = new FastBufferReader(CustomMessagingManager.Outbox.Last(m => m.To == 5).Bytes, Allocator.Temp);
            r.ReadValueSafe(out int n); r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int rounds); r.ReadValueSafe(out int safety);
            return (rounds, safety);
        }
        try
        {
            Engine.Step();
            gun.SafetyOn = true;
            Assert.Equal((11, 1), Fire());
            gun.SafetyOn = false;
            gun.Rounds = 0;
            Assert.Equal((0, 0), Fire());
            gun.Rounds = 11;
            // Two shots back to back: the second is refused, so the reply shows one round spent
            // and the enemy has one hit.
            Fire();
            Assert.Equal((10, 0), Fire());
            Assert.Single(enemy.HitsTaken);
        }
        finally { Leave(guest); Clean(enemy); }
    }

    [Fact]
    public void PumpStrikesTheFourNearestEnemiesInItsConeByDistanceAndRingsTheShootersEars()
    {
        Session.Start();
        GoOutside();
        Hold<PumpItem>(WeaponKind.Pump);
        // The enemies are spawned out of distance order, so the expected forces below follow spawn
        // order.
        var enemies = new[] { 26f, 3f, 10f, 6f, 18f }.Select(d => Enemy(d)).ToArray();
        int shakes = HUDManager.Instance.Shakes.Count;
        try
        {
            Engine.Step();
            Pull(0.05f);
            Wait(0.7f);
            // Traced by distance: 3 m gets 5, 6 m gets 4, 10 m gets 3 and 18 m gets 2. The fifth
            // enemy, at 26 m, gets nothing.
            Assert.Equal(new[] { 0, 5, 3, 4, 2 }, enemies.Select(e => e.HitsTaken.Sum(h => h.Force)));
            Assert.Equal(ScreenShakeType.Big, HUDManager.Instance.Shakes.Skip(shakes).Single());
            Assert.Equal(0.3f, SoundManager.Instance.EarsRang.Last());
        }
        finally { Clean(enemies); }
    }

    [Fact]
    public void SniperReaches200MetresWithForce7AimedAndSpreadsUnaimed()
    {
        Session.Start();
        GoOutside();
        Hold<SniperItem>(WeaponKind.Sniper);
        var enemy = Enemy(195f);
        try
        {
            InputSystem.Press(Plugin.AimKey.Value);
            Wait(0.2f);
            Pull(0.05f);
            InputSystem.Release(Plugin.AimKey.Value);
            Assert.Equal(Rules.SniperForce, enemy.HitsTaken.Single().Force);

            Wait(1.3f);
            var aim = new Ray(Eye, Me.gameplayCamera.transform.forward);
            Pull(0.02f);
            var end = Object.FindObjectsOfType<LineRenderer>().Single(l => l.name == "HazardPay.Tracer").GetPosition(1);
            // A non-zero cross product means the tracer's direction from the eye differs from the
            // aim captured before firing.
            Assert.True(Vector3.Cross((end - aim.origin).normalized, aim.direction).magnitude > 0.001f);
        }
        finally { InputSystem.Release(Plugin.AimKey.Value); Clean(enemy); }
    }

    [Fact]
    public void RailgunFiresAfterAFullChargeThroughThreeTargetsAndOneThinWallForAQuarterBattery()
    {
        Session.Start();
        GoOutside();
        var gun = Hold<RailgunItem>(WeaponKind.Railgun);
        var wall = Wall(1.5f, 0.5f);
        var enemies = new[] { 4f, 7f, 10f, 13f }.Select(d => Enemy(d)).ToArray();
        try
        {
            Engine.Step();
            Pull(0.6f);
            Wait(0.1f);
            Assert.All(enemies, e => Assert.Empty(e.HitsTaken));
            Assert.Equal(1f, gun.insertedBattery.charge);

            Pull(1.3f);
            // The charged shot passes the 0.5 m wall and hits the enemies at 4, 7 and 10 m. A
            // quarter of the battery is spent, leaving 0.75 charge and 3 rounds.
            Assert.Equal(new[] { 20, 12, 7, 0 }, enemies.Select(e => e.HitsTaken.Sum(h => h.Force)));
            Assert.Equal((0.75f, 3), (gun.insertedBattery.charge, gun.Rounds));

            // Scaling z by 1.4 makes the wall 0.7 m thick. The next shot adds no hits but still
            // costs a quarter, leaving 0.5.
            wall.transform.localScale = new Vector3(1f, 1f, 1.4f);
            Wait(2.6f);
            Pull(1.3f);
            Assert.Equal(3, enemies.Sum(e => e.HitsTaken.Count));
            Assert.Equal(0.5f, gun.insertedBattery.charge);
        }
        finally { Clean(enemies.Append<Object>(wall).ToArray()); }
    }

    [Fact]
    public void RailgunHeldPastItsChargeOverheatsHurtingTheHolderCostingAShotAndLocking()
    {
        Session.Start();
        var gun = Hold<RailgunItem>(WeaponKind.Railgun);
        var tips = HUDManager.Instance.Tips;
        try
        {
            InputSystem.Press(Trigger);
            Wait(4.4f);
            // Holding far past full charge costs the holder 10 health and spends one shot, leaving
            // 3.
            Assert.Equal((90, 3), (Me.health, gun.Rounds));
            Assert.Contains("Overheated!", tips.Last().Body);
            InputSystem.Release(Trigger);

            Wait(3.5f);
            Pull(0.05f);
            Assert.Contains("let it vent", tips.Last().Body);
            Wait(0.6f);
            Pull(1.3f);
            Assert.Equal(2, gun.Rounds);
        }
        finally { Clean(); }
    }

    [Fact]
    public void RailgunHeldInTwoHandsChargesAtTheItemChargerAnotherTwoHandedItemCannot()
    {
        Session.Start();
        // Low enough to look straight at the charger on the right wall.
        Me.transform.SetPositionAndRotation(new Vector3(1.2f, -0.5f, -6f), Quaternion.Euler(0f, 90f, 0f));
        var gun = Hold<RailgunItem>(WeaponKind.Railgun);
        var charger = Object.FindObjectOfType<ItemCharger>();
        try
        {
            gun.insertedBattery.charge = 0.25f;
            gun.Rounds = 1;
            Press("<Keyboard>/e");
            Wait(0.9f);
            Assert.Equal(gun, charger.Charged.Last());
            Assert.Equal(4, gun.Rounds);

            Me.DestroyItemInSlot(Me.currentItemSlot);
            var shovel = GameWorld.SpawnItem("Shovel", Me.transform.position + Vector3.up);
            // The shovel's item properties are copied before requiresBattery is set, so the shared
            // shovel asset stays unchanged for other code.
            shovel.itemProperties = Object.Instantiate(shovel.itemProperties);
            shovel.itemProperties.requiresBattery = true;
            Engine.Step();
            GameWorld.Give(shovel);
            int uses = charger.triggerScript.Interactions.Count;
            Wait(0.1f);
            Press("<Keyboard>/e");
            Assert.Equal(uses, charger.triggerScript.Interactions.Count);
            Assert.Equal("[Hands full]", Me.cursorTip);
        }
        finally { Clean(); }
    }

    [Fact]
    public void ShotsLeaveFlashTracerImpactSoundAndRailBeamImpactScorchEachGoneInTime()
    {
        Session.Start();
        Hold<PistolItem>(WeaponKind.Handgun);
        try
        {
            Pull(0.02f);
            Assert.Equal((1, 1, 1), (Count("HazardPay.Flash"), Count("HazardPay.Tracer"), Count("HazardPay.Impact")));
            Wait(1f);
            Assert.Equal((0, 0, 0), (Count("HazardPay.Flash"), Count("HazardPay.Tracer"), Count("HazardPay.Impact")));

            Me.DestroyItemInSlot(Me.currentItemSlot);
            Hold<RailgunItem>(WeaponKind.Railgun);
            Pull(1.3f);
            Assert.Equal(1, Count("HazardPay.RailShot"));
            // The beam and the impacts must be gone after 3 s, while the scorch marks last until
            // after a further 23 s.
            Assert.True(Count("HazardPay.RailImpact") > 0 && Count("HazardPay.RailScorch") > 0);
            Wait(3f);
            Assert.Equal((0, 0), (Count("HazardPay.RailShot"), Count("HazardPay.RailImpact")));
            Assert.True(Count("HazardPay.RailScorch") > 0);
            Wait(23f);
            Assert.Equal(0, Count("HazardPay.RailScorch"));
        }
        finally { Clean(); }
    }
}
