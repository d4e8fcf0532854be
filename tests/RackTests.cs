/*
 * Tests the gun rack decor unlockable end to end: its store registration and price, the menu
 * "give" command, where a new, moved or stored rack ends up, build-mode snapping, the pose a
 * client asks the host for, and ship hulls. The static accessors look the rack up by name on every
 * read, so they always reflect the live unlockable list and the spawned rack. Each test starts a
 * session and ends with Remove, which takes the rack out of the ship and clears its unlock and
 * placement flags, so the next test starts with a rack that was never bought.
 */
using System;
using System.Linq;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HazardPay.Tests;

public class RackTests
{
    /// <summary>
    /// Name of the custom message a client sends with the rack's network id and the host answers
    /// with a pose.
    /// </summary>
    const string RackPose = "zenlebex.hazardpay.rackpose";
    static StartOfRound Round => StartOfRound.Instance;
    static Transform Ship => Round.elevatorTransform;
    static ShipBuildModeManager Build => ShipBuildModeManager.Instance;
    /// <summary>
    /// Looked up again on every access, so it stays right if the unlockable list changes between
    /// tests.
    /// </summary>
    static int Index => Round.unlockablesList.unlockables.FindIndex(u => u.unlockableName == GunRack.Name);
    static UnlockableItem Rack => Round.unlockablesList.unlockables[Index];
    /// <summary>
    /// Reads the spawned object by the rack's index, so it is only valid while the rack is aboard;
    /// Store removes that entry.
    /// </summary>
    static GunRackMount Mount => Round.SpawnedShipUnlockables[Index].GetComponent<GunRackMount>();
    /// <summary>
    /// Presses the mod-menu button and returns the text the button reports, which the tests compare
    /// with the expected messages.
    /// </summary>
    static string Give() => ModMenu.MenuApi.Press("Dalbedex's Weapons", "Give gun rack");

    // A rack pose on the left wall, facing into the room.
    static Vector3 LeftWall => Ship.TransformPoint(new Vector3(-6.997f, 1f, -8f));
    static readonly Vector3 FacingRight = new(0f, 90f, 0f);

    /// <summary>
    /// Makes a bare box collider on the given layer as a wall or obstacle. The parent is set before
    /// the position, so `at` is always a world position whatever the parent is.
    /// </summary>
    static Transform Box(string name, Vector3 at, Vector3 size, int layer, Transform parent = null)
    {
        var box = new GameObject(name) { layer = layer };
        box.transform.SetParent(parent, false);
        box.transform.position = at;
        box.AddComponent<BoxCollider>().size = size;
        return box.transform;
    }

    // What the game's storage does: the rack leaves the ship.
    static void Store()
    {
        // Marking it stored before removing the object mirrors storage, so the next Give takes the
        // "returned from storage" path.
        Rack.inStorage = true;
        Round.SpawnedShipUnlockables.Remove(Index, out var rack);
        Object.Destroy(rack);
        // Unity destroys objects at the end of the frame, so one step is needed before the rack is
        // really gone.
        Engine.Step();
    }

    static void Remove()
    {
        // Only stores when the rack is spawned, so Remove also works after a test that failed
        // before buying.
        if (Round.SpawnedShipUnlockables.ContainsKey(Index)) Store();
        var rack = Rack;
        rack.inStorage = rack.hasBeenMoved = rack.hasBeenUnlockedByPlayer = false;
        // Zeroed pose and cleared flags make the next Give treat the rack as new, not as moved or
        // stored.
        rack.placedPosition = rack.placedRotation = Vector3.zero;
    }

    // The rack's box has a wall of the ship (or of the hull) just behind it and touches nothing else.
    static Transform AssertOnWall(GunRackMount mount)
    {
        // Casts back from the box centre along the rack's back for at most 0.2 units, on the Room
        // layer only.
        var box = (BoxCollider)mount.placeObjectCollider;
        var t = mount.transform;
        Assert.True(Physics.Raycast(t.TransformPoint(box.center), -t.forward, out var hit, 0.2f, LayerMask.GetMask("Room")));
        // A dot product above 0.99 means the wall's normal points almost exactly the way the rack
        // faces, so it sits flat against the wall.
        Assert.True(Vector3.Dot(hit.normal, t.forward) > 0.99f);
        // The rack's own box is disabled so the overlap test below doesn't find it. The 0.49
        // factor on the size gives half-extents just under half the box, so surfaces that only
        // touch the box don't count.
        box.enabled = false;
        Assert.False(Physics.CheckBox(t.TransformPoint(box.center), box.size * 0.49f, t.rotation, -1, QueryTriggerInteraction.Ignore));
        box.enabled = true;
        // Returns the wall that was hit so a caller can check which object the rack is mounted on.
        return hit.transform;
    }

    // Runs the body as a client that got the host's settings, then hosts again.
    static void AsClient(Action body)
    {
        var network = NetworkManager.Singleton;
        // A hello from client 1 makes the host send its config; the last one in the outbox is
        // taken as the bytes a joining client would receive.
        CustomMessagingManager.Deliver("zenlebex.hazardpay.hello", 1, Array.Empty<byte>());
        var config = CustomMessagingManager.Outbox.Last(m => m.Name == "zenlebex.hazardpay.config").Bytes;
        Session.Rejoin(network, false);
        // The config is delivered from sender 0, the host, after the rejoin as a client.
        CustomMessagingManager.Deliver("zenlebex.hazardpay.config", 0, config);
        try { body(); }
        finally { Session.Rejoin(network, true); }
    }

    [Fact]
    public void RackIsADecorUnlockableWithTheRackAliasListedOnceAtTheConfiguredPrice()
    {
        Session.Start();
        var terminal = Object.FindObjectOfType<Terminal>();
        var registered = Unlockables.registeredUnlockables.Single(r => r.unlockable == Rack);
        // The rack must be registered exactly once (Single throws otherwise), as unlockable type 1
        // in the Decor store, at the configured price.
        Assert.Equal((1, StoreType.Decor, Plugin.RackPrice.Value), (Rack.unlockableType, registered.StoreType, registered.price));
        // A terminal starting again (a new ship scene) rotates the decorations and redoes the alias.
        typeof(Terminal).GetMethod("Start", HarmonyLib.AccessTools.all).Invoke(terminal, null);
        Assert.Single(terminal.ShipDecorSelection, Rack.shopSelectionNode);
        var keywords = terminal.terminalNodes.allKeywords;
        var alias = Assert.Single(keywords, k => k.word == "rack");
        // Both "buy" and "info" must lead the alias "rack" to the same node as the full noun
        // "gun-rack".
        foreach (var verb in keywords.Where(k => k.word is "buy" or "info"))
            Assert.Same(verb.compatibleNouns.Single(n => n.noun.word == "gun-rack").result,
                verb.compatibleNouns.Single(n => n.noun == alias).result);

        var price = Plugin.RackPrice.Value;
        try
        {
            // Changing the setting must reach the registered price, the shop node, the buy
            // confirmation node and the terminal text, with no restart.
            Plugin.RackPrice.Value = 200;
            Assert.Equal(200, registered.price);
            Assert.Equal(200, Rack.shopSelectionNode.itemCost);
            Assert.Equal(200, registered.buyNode2.itemCost);
            terminal.Type("buy rack");
            Assert.Contains("$200", terminal.currentText);
        }
        finally { Plugin.RackPrice.Value = price; }
    }

    [Fact]
    public void GiveBuysWithTheCrewsCreditsReturnsFromStorageSaysWhenAboardAndTellsAClientToHost()
    {
        Session.Start();
        try
        {
            // The credit total is read before the give, and the purchase RPC must carry the rack's
            // index with that same total.
            var credits = Object.FindObjectOfType<Terminal>().groupCredits;
            Assert.Equal("Gun rack unlocked.", Give());
            Assert.Equal(new object[] { Index, credits }, Round.ServerRpcs.Last(r => r.Name == "BuyShipUnlockableServerRpc").Args);
            Assert.NotNull(Mount);
            Assert.Equal("Gun rack already aboard.", Give());
            Store();
            Assert.Equal("Gun rack returned from storage.", Give());
            Assert.False(Rack.inStorage);
            Assert.NotNull(Mount);
            // As a client with no terminal to host the lobby, Give must refuse with a message.
            AsClient(() => Assert.Equal("Host a lobby with a terminal first.", Give()));
        }
        finally { Remove(); }
    }

    [Fact]
    public void ANewRackIsFittedToAClearWallAMovedOneStaysAndAStoredOneGets360()
    {
        Session.Start();
        // A crate near the ship's interior, so the default fitting must find a clear wall more
        // than 1 unit away from it.
        var blocker = Box("Crate", Ship.TransformPoint(new Vector3(-5.45f, 1.5f, -4.4f)), Vector3.one * 0.4f, 26);
        try
        {
            Give();
            Engine.Step();
            Assert.True(Vector3.Distance(Mount.transform.position, blocker.position) > 1f);
            AssertOnWall(Mount);

            // A rack the player moved keeps that exact pose through storage and back.
            Build.PlaceShipObject(LeftWall, FacingRight, Mount);
            Store();
            Give();
            Engine.Step();
            Assert.True(Vector3.Distance(LeftWall, Mount.transform.position) < 0.001f);

            Store();
            // With a zeroed rotation, spawning a stored rack must record a yaw of 360.
            Rack.placedRotation = Vector3.zero;
            Round.SpawnUnlockable(Index, false);
            Assert.Equal(new Vector3(0f, 360f, 0f), Rack.placedRotation);
        }
        finally
        {
            Object.Destroy(blocker.gameObject);
            Remove();
        }
    }

    [Fact]
    public void InBuildModeTheGhostSnapsOntoTheWallLookedAtGreenWhereItFitsRedWhereBlocked()
    {
        Session.Start();
        var player = GameWorld.LocalPlayer.transform;
        var (at, facing) = (player.position, player.rotation);
        Transform blocker = null;
        try
        {
            Give();
            // Ship-local yaw -90 turns the player toward ship -x, which is the left wall where the
            // ghost should snap.
            player.SetPositionAndRotation(Ship.TransformPoint(new Vector3(-5f, 0f, -8f)), Ship.rotation * Quaternion.Euler(0f, -90f, 0f));
            Build.EnterBuildMode(Mount);
            Engine.Step();
            var ghost = Build.ghostObject;
            // The ghost lands on the wall plane at ship-local x = -6.997, checked to three
            // decimals, and faces ship +x, into the room.
            Assert.Equal(-6.997f, Ship.InverseTransformPoint(ghost.position).x, 3);
            Assert.True(Vector3.Dot(ghost.forward, Ship.right) > 0.999f);
            Assert.Same(Build.ghostObjectGreen, Build.ghostObjectRenderer.sharedMaterial);

            // A small crate just in front of the ghost's face must turn it red, and confirming
            // must then fail.
            blocker = Box("Crate", ghost.TransformPoint(0f, 0.45f, 0.2f), Vector3.one * 0.3f, 27);
            Engine.Step();
            Assert.Same(Build.ghostObjectRed, Build.ghostObjectRenderer.sharedMaterial);
            Assert.False(Build.ConfirmBuildMode());
        }
        finally
        {
            // Leaves build mode and puts the player back, so other tests keep the player's pose
            // from before.
            Build.CancelBuildMode();
            player.SetPositionAndRotation(at, facing);
            if (blocker != null) Object.Destroy(blocker.gameObject);
            Remove();
        }
    }

    [Fact]
    public void AClientsRackAsksForTheHostsPoseAndTakesItMovedOrDefault()
    {
        Session.Start();
        try
        {
            Give();
            // The rack's pose request is keyed by the network id of its parent object, and the
            // client spawn below reuses that id.
            var id = Mount.parentObject.NetworkObjectId;
            byte[] HostAnswer()
            {
                // The request is just the 8-byte id, sent from client 5; the host's reply to
                // client 5 is the pose bytes.
                using var ask = new FastBufferWriter(8, Unity.Collections.Allocator.Temp);
                ask.WriteValueSafe(id);
                CustomMessagingManager.Deliver(RackPose, 5, ask.ToArray());
                return CustomMessagingManager.Outbox.Last(m => m.Name == RackPose && m.To == 5).Bytes;
            }
            Build.PlaceShipObject(LeftWall, FacingRight, Mount);
            // Two host answers are captured while hosting, one after a move and one after a reset,
            // and replayed to the client below.
            var moved = HostAnswer();
            Build.ResetShipObjectToDefaultPosition(Mount);
            var unmoved = HostAnswer();

            AsClient(() =>
            {
                var rack = Object.Instantiate(Rack.prefabObject);
                rack.GetComponent<NetworkObject>().SpawnAsClient(id);
                Engine.Step();
                // The client's rack must send exactly one pose request, addressed to the host (id
                // 0), on its first step.
                Assert.Equal(0ul, CustomMessagingManager.Outbox.Single(m => m.Name == RackPose).To);
                CustomMessagingManager.Deliver(RackPose, 0, moved);
                Assert.True(Vector3.Distance(LeftWall, rack.transform.position) < 0.001f);
                Assert.True(Rack.hasBeenMoved);
                CustomMessagingManager.Deliver(RackPose, 0, unmoved);
                // An unmoved answer puts the rack at the vanilla default offset and clears its
                // moved flag.
                Assert.True(Vector3.Distance(Ship.TransformPoint(GunRack.DefaultOffset), rack.transform.position) < 0.001f);
                Assert.False(Rack.hasBeenMoved);
            });
        }
        finally { Remove(); }
    }

    [Fact]
    public void AMeasuredHullTakesUnmovedRacksToItsSpotAndRefitsThemMovedOnesStayOtherHullsKeepTheVanillaSpot()
    {
        Session.Start();
        try
        {
            Give();
            var mount = Mount;
            Build.ResetShipObjectToDefaultPosition(mount);
            // This hull has its own measured spot, so an unmoved rack is taken to ship-local
            // (-4.835, 0.015, -7.47).
            NewShip.Applier.Apply("NewShip_Haulback");
            var hull = NewShip.Applier.Instance.transform;
            Assert.True(Vector3.Distance(Ship.TransformPoint(new Vector3(-4.835f, 0.015f, -7.47f)), mount.transform.position) < 0.001f);
            // The hull's wall behind its spot, with a crate on the spot: the refit slides along that wall.
            Box("HullWall", Ship.TransformPoint(new Vector3(-4.685f, 1.6f, -7.47f)), new Vector3(0.3f, 3.2f, 4f), 8, hull);
            // The wall is parented to the hull, so the wall AssertOnWall finds must belong to the
            // hull, while the crate on the spot forces the rack to slide along that wall.
            Box("Crate", Ship.TransformPoint(new Vector3(-4.935f, 0.4f, -7.47f)), new Vector3(0.2f, 0.4f, 0.4f), 26, hull);
            Engine.Step();
            Assert.Same(hull, AssertOnWall(mount).parent);

            Build.PlaceShipObject(LeftWall, FacingRight, mount);
            // A rack moved by the player stays put when the hull changes.
            NewShip.Applier.Apply("NewShip_Mule");
            Engine.Step();
            Assert.True(Vector3.Distance(LeftWall, mount.transform.position) < 0.001f);

            Build.ResetShipObjectToDefaultPosition(mount);
            // A hull with no measured spot keeps the vanilla default offset.
            NewShip.Applier.Apply("NewShip_Sloop");
            Engine.Step();
            Assert.True(Vector3.Distance(Ship.TransformPoint(GunRack.DefaultOffset), mount.transform.position) < 0.001f);
        }
        finally
        {
            // Passing null takes the hull away again for later tests.
            NewShip.Applier.Apply(null);
            Remove();
        }
    }
}
