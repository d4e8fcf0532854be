/*
 * Checks the plugin's custom network messages by writing their payloads by hand, delivering them
 * and reading what is queued in the outbox. As host, requests about an item are acted on only when
 * they come from the client holding it, and their results are forwarded to clients. As a client,
 * messages count only from the server, and state for an item not yet spawned waits for it. Guests
 * are remote player objects that are given items and parked again by Leave, while AsClient swaps
 * in a client session and rehosts afterwards, so each session registers its handlers and state
 * fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HolidayShared;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace HazardPay.Tests;

// One process is one peer: the host is tested by delivering what a client sends, a client by joining
// a client session and delivering what the host sends.
public class MultiplayerTests
{
    /// <summary>
    /// Prefix of every message name; Deliver adds it, while Sent needs the full name.
    /// </summary>
    const string P = "zenlebex.hazardpay.";
    static PlayerControllerB Me => GameWorld.LocalPlayer;
    static NetworkManager Nm => NetworkManager.Singleton;
    static Vector3 Room(float x, float z) => new Vector3(x, 0f, z);

    /// <summary>
    /// The writer starts at 64 bytes and may grow to 4096; a null write gives an empty payload, as
    /// hello uses.
    /// </summary>
    static byte[] Bytes(Action<FastBufferWriter> write)
    {
        using var w = new FastBufferWriter(64, Allocator.Temp, 4096);
        write?.Invoke(w);
        return w.ToArray();
    }

    /// <summary>
    /// Hands the payload to the handler registered under that name as if client from had sent it.
    /// </summary>
    static void Deliver(string name, ulong from, Action<FastBufferWriter> write = null) =>
        CustomMessagingManager.Deliver(P + name, from, Bytes(write));

    // A request about one item: its id, then the rest.
    static Action<FastBufferWriter> About(HazardItem item, Action<FastBufferWriter> rest = null) =>
        w => { w.WriteValueSafe(item.NetworkObjectId); rest?.Invoke(w); };

    /// <summary>
    /// A state message holding a count of 1 and one entry: item id, magazine rounds and the safety
    /// as an int.
    /// </summary>
    static Action<FastBufferWriter> State(ulong id, int mag, int safety) =>
        w => { w.WriteValueSafe(1); w.WriteValueSafe(id); w.WriteValueSafe(mag); w.WriteValueSafe(safety); };

    /// <summary>
    /// Every queued message of that name to that client, each as a new reader from its start; empty
    /// if none went out.
    /// </summary>
    static List<FastBufferReader> Sent(string name, ulong to) => CustomMessagingManager.Outbox
        .Where(m => m.Name == name && m.To == to).Select(m => new FastBufferReader(m.Bytes, Allocator.Temp)).ToList();

    // The (id, mag, safety) entries of the last state message sent to a client.
    static List<(ulong, int, int)> States(ulong to)
    {
        // Reads the entry count first, then that many (id, mag, safety) triples, the layout State
        // writes.
        var r = Sent(P + "state", to).Last();
        var all = new List<(ulong, int, int)>();
        r.ReadValueSafe(out int n);
        for (; n > 0; n--) { r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int a); r.ReadValueSafe(out int b); all.Add((id, a, b)); }
        return all;
    }

    // A swing as the bat's holder sends it, from that player's camera.
    static Action<FastBufferWriter> Swing(BatItem bat, PlayerControllerB by, bool full) => About(bat, w =>
    {
        var cam = by.gameplayCamera.transform;
        w.WriteValueSafe(full); w.WriteValueSafe(cam.position); w.WriteValueSafe(cam.forward); w.WriteValueSafe(cam.right);
    });

    static T Spawn<T>(string name) where T : HazardItem =>
        (T)GameWorld.SpawnItem(name, Me.transform.position);

    // On a client: the item the host spawned under this id.
    static T Joined<T>(string name, ulong id) where T : HazardItem
    {
        // Spawns locally, then marks the item spawned as a client under the host's id so messages
        // naming that id find it; one frame lets it finish.
        var item = Spawn<T>(name);
        item.NetworkObject.SpawnAsClient(id);
        Engine.Step();
        return item;
    }

    static readonly string Pistol = Catalog.Name(WeaponKind.Handgun), Bat = Catalog.Name(WeaponKind.Bat),
        Rail = Catalog.Name(WeaponKind.Railgun), Rounds = Catalog.Name(AmmoKind.Pistol);

    static PlayerControllerB Guest(ulong id, Vector3 at, params GrabbableObject[] items)
    {
        var p = GameWorld.AddRemotePlayer(id, at);
        // Give is asserted for each item, so a guest without a free slot fails the test.
        foreach (var i in items) Assert.True(GameWorld.Give(i, p));
        return p;
    }

    static void Leave(params PlayerControllerB[] guests)
    {
        foreach (var p in guests)
        {
            // Resets every field the tests touch: items gone, no longer controlled, full health,
            // client id reset, and moved 50 m below the map, 3 m apart by id.
            for (int i = 0; i < p.ItemSlots.Length; i++) p.DestroyItemInSlot(i);
            p.isPlayerControlled = false;
            p.health = 100;
            p.actualClientId = p.playerClientId;
            p.transform.position = new Vector3(0f, -50f, p.playerClientId * 3f);
        }
    }

    // Joins a client session (client id 1) on a manager of its own, then hosts the ship's session again.
    static void AsClient(Action body)
    {
        var host = Nm;
        // A second manager started as a client; the local player takes its client id, which the
        // shot and stun messages below name as this player.
        var client = new GameObject("ClientSession").AddComponent<NetworkManager>();
        client.StartClient();
        Me.actualClientId = client.LocalClientId;
        Engine.Step();
        try { body(); }
        finally
        {
            // Empties the slots, resets id and health, shuts the client down and runs 20 frames
            // before destroying it, then rehosts the saved manager.
            for (int i = 0; i < Me.ItemSlots.Length; i++) Me.DestroyItemInSlot(i);
            Me.actualClientId = 0;
            Me.health = 100;
            client.Shutdown();
            Engine.Run(20);
            Object.Destroy(client.gameObject);
            Session.Rejoin(host, true);
        }
    }

    /// <summary>
    /// Settings that differ from the defaults, so a client following them can be recognised:
    /// friendly fire off, no bat stun, guns starting with the safety on, a rack price of 300 and a
    /// handgun price of 999.
    /// </summary>
    static Settings.Values HostSettings() => new Settings.Values
    {
        FriendlyFire = FriendlyFire.Off, BatStun = false, GunsStartWithSafetyOff = false, RackPrice = 300,
        WeaponPrices = new() { [WeaponKind.Handgun] = 999 }, AmmoPrices = new(),
    };

    [Fact]
    public void ClientAsksUntilTheHostAnswersWithItsSettingsAndItemStatesThenFollowsThem()
    {
        Session.Start();
        var gun = Spawn<PistolItem>(Pistol);
        Engine.Step();
        Nm.ConnectRemoteClient(5);
        // A hello from client 5 is answered with exactly one config and a state message listing
        // the pistol at 11 rounds, safety 0.
        Deliver("hello", 5);
        var config = Settings.Values.Read(Sent(P + "config", 5).Single());
        Assert.Equal(Plugin.WeaponPrice[WeaponKind.Handgun].Value, config.WeaponPrices[WeaponKind.Handgun]);
        Assert.Contains((gun.NetworkObjectId, 11, 0), States(5));

        AsClient(() =>
        {
            // A client repeats its hello until answered: one has gone out after 170 frames, a
            // second by 185, and after the config arrives 400 more frames bring no third.
            Engine.Run(170);
            Assert.Single(Sent(P + "hello", 0));
            Engine.Run(15);
            Assert.Equal(2, Sent(P + "hello", 0).Count);
            Deliver("config", 0, HostSettings().Write);
            Engine.Run(400);
            Assert.Equal(2, Sent(P + "hello", 0).Count);

            Assert.Equal(FriendlyFire.Off, Settings.FriendlyFire);
            Assert.False(Settings.Current.BatStun);
            // With the host's GunsStartWithSafetyOff false, a gun the client sees spawn has its
            // safety on.
            Assert.True(Joined<PistolItem>(Pistol, 40).SafetyOn);
            var terminal = Object.FindObjectOfType<Terminal>();
            terminal.Type("buy sidearm");
            Assert.Contains("$999", terminal.currentText);

            // An older host sends neither the rack price nor the starting safety.
            CustomMessagingManager.Deliver(P + "config", 0, Bytes(HostSettings().Write)[..^5]);
            Assert.Equal(150, Settings.Current.RackPrice);
        });
    }

    [Fact]
    public void StateForAnItemNotYetSpawnedIsKeptTheLatestOneAppliedOnceWhenItSpawns()
    {
        Session.Start();
        AsClient(() =>
        {
            // Both states arrive before id 40 exists; only the later one (5 rounds, safety off) is
            // applied at spawn, and TakePending returning false shows nothing is left waiting,
            // while a state after spawning applies on delivery.
            Deliver("state", 0, State(40, 3, 1));
            Deliver("state", 0, State(40, 5, 0));
            var gun = Joined<PistolItem>(Pistol, 40);
            Assert.Equal((5, false), (gun.Rounds, gun.SafetyOn));
            Assert.False(Net.TakePending(gun, out _, out _));

            Deliver("state", 0, State(40, 2, 1));
            Assert.Equal((2, true), (gun.Rounds, gun.SafetyOn));
        });
    }

    [Fact]
    public void HostFiresOnlyForTheHolderSendsTheShotToEveryClientAndEachAppliesIt()
    {
        Session.Start();
        var gun = Spawn<PistolItem>(Pistol);
        Engine.Step();
        var guest = Guest(5, Room(2f, -10f), gun);
        Nm.ConnectRemoteClient(6);
        var cam = guest.gameplayCamera.transform;
        Action<FastBufferWriter> fire = About(gun, w =>
        {
            // The holder's request: item id, a ushort 1, camera position and forward, and false.
            w.WriteValueSafe((ushort)1); w.WriteValueSafe(cam.position); w.WriteValueSafe(cam.forward); w.WriteValueSafe(false);
        });
        try
        {
            // Client 6 does not hold the gun, so its request sends no shot; the holder's request
            // goes out to both clients.
            Deliver("fire", 6, fire);
            Assert.Empty(Sent(P + "shot", 6));
            Deliver("fire", 5, fire);
            foreach (ulong to in new ulong[] { 5, 6 })
            {
                var r = Sent(P + "shot", to).Single();
                // Skipping the ushort, vector and bool, the shot carries the shooter, then
                // magazine, safety and hit count: 10 shows one of 11 rounds spent, with one hit
                // counted.
                r.ReadValueSafe(out ulong id); r.ReadValueSafe(out ulong shooter); r.ReadValueSafe(out ushort _);
                r.ReadValueSafe(out Vector3 _); r.ReadValueSafe(out bool _);
                r.ReadValueSafe(out int mag); r.ReadValueSafe(out int safety); r.ReadValueSafe(out byte hits);
                Assert.Equal((gun.NetworkObjectId, 5UL, 10, 0, (byte)1), (id, shooter, mag, safety, hits));
            }
            Deliver("fire", 5, fire);   // too soon: refused, the real state goes back
            Assert.Equal((gun.NetworkObjectId, 10, 0), States(5).Single());
        }
        finally { Leave(guest); }

        AsClient(() =>
        {
            var mine = Joined<PistolItem>(Pistol, 40);
            GameWorld.Give(mine);
            Engine.Step();
            InputSystem.Press("<Mouse>/leftButton");
            Engine.Step();
            InputSystem.Release("<Mouse>/leftButton");
            // On a client the trigger sends exactly one fire request, addressed to the host, id 0.
            Assert.Single(Sent(P + "fire", 0));
            int Bangs() => mine.GetComponent<AudioSource>().Played.Count(p => GunSounds.HandgunShots.Contains(p.Clip));
            Action<FastBufferWriter> Shot(ulong shooter, int mag) => About(mine, w =>
            {
                w.WriteValueSafe(shooter); w.WriteValueSafe((ushort)1); w.WriteValueSafe(Vector3.zero);
                w.WriteValueSafe(false); w.WriteValueSafe(mag); w.WriteValueSafe(0); w.WriteValueSafe((byte)0);
            });

            // A shot from shooter 1, this client, plays one bang and updates the fire tip to 10 of
            // 11; a shot from shooter 2 also plays, and its magazine count of 9 becomes the gun's.
            Deliver("shot", 0, Shot(1, 10));
            Assert.Equal(1, Bangs());
            Assert.StartsWith("Fire (10/11)", HUDManager.Instance.ControlTips[0]);
            Deliver("shot", 0, Shot(2, 9));
            Assert.Equal((2, 9), (Bangs(), mine.Rounds));
        });
    }

    [Fact]
    public void HostChecksSwingSafetyReloadPoseAndOverheatAgainstTheHolderAppliesAndSendsThemOn()
    {
        Session.Start();
        // Cleared so the message counts below include only this test's.
        CustomMessagingManager.Outbox.Clear();
        var box = Spawn<AmmoBox>(Rounds);
        var gun = Spawn<PistolItem>(Pistol);
        var bat = Spawn<BatItem>(Bat);
        var rail = Spawn<RailgunItem>(Rail);
        Engine.Step();
        // Player 5 holds the box and pistol, 6 the bat and 7 the railgun; each request below comes
        // first from a player who does not hold the item and changes nothing, then from the
        // holder.
        var a = Guest(5, Room(2f, -10f), box, gun);
        var b = Guest(6, Room(-3f, -10f), bat);
        var c = Guest(7, Room(-5.5f, -10f), rail);
        try
        {
            Deliver("safety", 6, About(gun, w => w.WriteValueSafe(true)));
            Assert.False(gun.SafetyOn);
            Deliver("safety", 5, About(gun, w => w.WriteValueSafe(true)));
            // The accepted safety change reaches client 6 as a state message with safety 1.
            Assert.Equal((gun.NetworkObjectId, 11, 1), States(6).Single());

            // Set below 11 so a reload has rounds to add; HostReloads holds the reloads the host
            // is running, by gun.
            gun.Rounds = 4;
            Deliver("reload", 6, About(gun));
            Assert.Empty(Net.HostReloads);
            Deliver("reload", 5, About(gun));
            Assert.True(gun.Reloading);
            Assert.Single(Sent(P + "reloading", 6));
            Deliver("reloadstop", 6, About(gun));
            Assert.True(Net.HostReloads.ContainsKey(gun));
            Deliver("reloadstop", 5, About(gun));
            Assert.False(gun.Reloading || Net.HostReloads.ContainsKey(gun));

            // A pose byte of 1 from the holder marks the gun as aimed by others and goes on to
            // client 6, not back to sender 5.
            Deliver("pose", 6, About(gun, w => w.WriteValueSafe((byte)1)));
            Assert.False(gun.OthersAiming);
            Deliver("pose", 5, About(gun, w => w.WriteValueSafe((byte)1)));
            Assert.True(gun.OthersAiming);
            Assert.Equal((1, 0), (Sent(P + "posed", 6).Count, Sent(P + "posed", 5).Count));

            Deliver("swing", 5, Swing(bat, b, false));
            Assert.Empty(Sent(P + "swung", 5));
            Deliver("swing", 6, Swing(bat, b, false));
            Assert.Single(Sent(P + "swung", 6));
            Assert.Contains(bat.GetComponent<AudioSource>().Played, p => p.Clip == BatSounds.WhooshQuick);

            // Overheat from the holder costs one round (4 to 3), is sent on to client 5 and sends
            // a hurt to the holder.
            Deliver("overheat", 5, About(rail));
            Assert.Equal(4, rail.Rounds);
            Deliver("overheat", 7, About(rail));
            Assert.Equal(3, rail.Rounds);
            Assert.Single(Sent(P + "overheated", 5));
            Assert.Single(Sent(P + "hurt", 7));
        }
        finally
        {
            Leave(a, b, c);
            Session.Rejoin(Nm, true);
        }
    }

    [Fact]
    public void HurtStunAndUsedUpItemsReachTheirPlayerWhoTakesThemOnlyFromTheServer()
    {
        Session.Start();
        var box = Spawn<AmmoBox>(Rounds);
        var gun = Spawn<PistolItem>(Pistol);
        var bat = Spawn<BatItem>(Bat);
        Engine.Step();
        var a = Guest(5, Room(-3f, -8.8f), box, gun);
        var b = Guest(6, Room(-3f, -10f), bat);
        GameWorld.SpawnEnemy("Small", Room(-2.4f, -8.8f), hp: 3);
        Engine.Step();
        try
        {
            // Player 5 stands 1.2 m from the swinging player 6 and the enemy 0.6 m from 5; the
            // hurt goes only to 5, while the enemy's stun goes to both clients.
            Deliver("swing", 6, Swing(bat, b, true));
            Assert.Equal((1, 0), (Sent(P + "hurt", 5).Count, Sent(P + "hurt", 6).Count));
            Assert.Equal((1, 1), (Sent(P + "stun", 5).Count, Sent(P + "stun", 6).Count));

            // With the gun empty and 3 rounds in the box, the reload over 120 frames uses the box
            // up, and the holder is told to consume slot 0, where the box was given first.
            box.Rounds = 3;
            gun.Rounds = 0;
            Deliver("reload", 5, About(gun));
            Engine.Run(120);
            var used = Sent(P + "consume", 5).Single();
            used.ReadValueSafe(out int slot);
            Assert.Equal(0, slot);
        }
        finally
        {
            Leave(a, b);
            Session.Rejoin(Nm, true);
        }

        AsClient(() =>
        {
            Action<FastBufferWriter> hurt = w =>
            {
                w.WriteValueSafe(20); w.WriteValueSafe(Vector3.back); w.WriteValueSafe((int)CauseOfDeath.Bludgeoning); w.WriteValueSafe(Vector3.zero);
            };
            // From client 3 the hurt is ignored; from the server, 0, it takes 20 of 100 health.
            Deliver("hurt", 3, hurt);
            Assert.Equal(100, Me.health);
            Deliver("hurt", 0, hurt);
            Assert.Equal(80, Me.health);

            GameWorld.Give(Joined<AmmoBox>(Rounds, 40));
            // Likewise the consume from client 3 leaves the slot filled and only the server's
            // empties it.
            Deliver("consume", 3, w => w.WriteValueSafe(0));
            Assert.NotNull(Me.ItemSlots[0]);
            Deliver("consume", 0, w => w.WriteValueSafe(0));
            Assert.Null(Me.ItemSlots[0]);

            var small = GameWorld.SpawnEnemy("Small", Room(0f, -6f));
            small.NetworkObject.SpawnAsClient(41);
            // Stun payload: enemy id 41, 0.6, and stunner id 1, this client, so the recorded stun
            // names the local player.
            Deliver("stun", 0, w => { w.WriteValueSafe(41UL); w.WriteValueSafe(0.6f); w.WriteValueSafe(1UL); });
            Assert.Equal((0.6f, Me), small.Stuns.Single());
        });
    }

    [Fact]
    public void ClientWithoutItsOwnBroadcastAsksForTheHostsChristmasWordAndFollowsIt()
    {
        Session.Start();
        AsClient(() =>
        {
            var mode = Plugin.Xmas.Mode;
            var was = mode.Value;
            try
            {
                mode.Value = ChristmasMode.On;   // a client's own setting doesn't count
                Engine.Run(20);
                // The client sends the ask for the Christmas broadcast to the server, and a box
                // spawned before any answer stays undressed.
                Assert.NotEmpty(Sent("JalriTor.Xmas.Ask", 0));
                var box = Joined<AmmoBox>(Rounds, 40);
                Assert.False(Plugin.Xmas.On);

                // A payload of 1 from the server turns Christmas on and dresses the box already
                // spawned; an empty payload turns it off and removes the overlay.
                CustomMessagingManager.Deliver("JalriTor.Xmas", 0, new byte[] { 1 });
                Assert.True(Plugin.Xmas.On);
                Assert.NotNull(box.XmasOverlay);
                CustomMessagingManager.Deliver("JalriTor.Xmas", 0, Array.Empty<byte>());
                Assert.False(Plugin.Xmas.On);
                Assert.Null(box.XmasOverlay);
            }
            finally { mode.Value = was; }
        });
        // Back on the host, an ask from client 5 gets exactly one reply.
        Nm.ConnectRemoteClient(5);
        CustomMessagingManager.Deliver("JalriTor.Xmas.Ask", 5, Array.Empty<byte>());
        Assert.Single(Sent("JalriTor.Xmas", 5));
    }

    [Fact]
    public void LeavingASessionDropsItsHandlersAndStateAndTheNextOneRegistersAgain()
    {
        Session.Start();
        var host = Nm.CustomMessagingManager;
        var box = Spawn<AmmoBox>(Rounds);
        var gun = Spawn<PistolItem>(Pistol);
        Engine.Step();
        var guest = Guest(5, Room(2f, -10f), box, gun);
        gun.Rounds = 4;
        Deliver("reload", 5, About(gun));
        Assert.NotEmpty(Net.HostReloads);
        Leave(guest);

        AsClient(() =>
        {
            // Once the client session starts, the host manager holds no handler with this prefix
            // and the reload table is empty.
            Assert.DoesNotContain(host.HandlerNames, n => n.StartsWith(P));
            Assert.Empty(Net.HostReloads);
            // The config and state delivered here belong to this session only.
            Deliver("config", 0, HostSettings().Write);
            Deliver("state", 0, State(40, 3, 1));
        });
        AsClient(() =>
        {
            // In the next session friendly fire is the local config again and the pistol spawns at
            // a full 11, so neither the earlier settings nor the waiting state carried over, while
            // a fresh config is still followed.
            Assert.Equal(Plugin.FriendlyFireMode.Value, Settings.FriendlyFire);
            Assert.Equal(11, Joined<PistolItem>(Pistol, 40).Rounds);
            Deliver("config", 0, HostSettings().Write);
            Assert.Equal(FriendlyFire.Off, Settings.FriendlyFire);
        });
        // After rehosting, a hello is answered exactly once, so the host handlers are registered
        // again and only once.
        Nm.ConnectRemoteClient(5);
        Deliver("hello", 5);
        Assert.Single(Sent(P + "config", 5));
    }
}
