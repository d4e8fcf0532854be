/*
 * Adds a wall-mounted gun rack to the ship as a buyable decor unlockable. Register builds a hidden
 * prefab from a bundled model, gives it a network identity, ship parenting and a placement
 * component, and hands it to LethalLib's decor store with its terminal nodes. Harmony patches then
 * add a "rack" terminal alias, keep the rack in the decor rotation, set its offset and unlockable
 * id before AutoParentToShip.Awake, and pick a wall after it spawns. Fit and the build-mode
 * postfix share WallPose, ClearAt and FreeApproach, which raycast for a near-vertical wall and
 * test box overlap inside the ship's room bounds. The static fields stay null until Register
 * succeeds, so ApplyPrice does nothing before then.
 */
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace HazardPay;

[HarmonyPatch]
internal static class GunRack
{
    internal const string Name = "Gun rack";

    /// <summary>
    /// Used only as the prefab's initial AutoParentToShip offset; PrepareMount replaces the offset
    /// and yaw at Awake with RackHulls.Default.
    /// </summary>
    internal static readonly Vector3 DefaultOffset = new(-5.45f, 1.05f, -4.205f);

    internal static readonly Vector3 DefaultRotation = new(0f, 180f, 0f);

    /// <summary>
    /// Non-null once registration has completed; Register and ApplyPrice use it as their guard.
    /// </summary>
    private static UnlockableItem _rack;

    private static TerminalNode _quote;

    private static TerminalNode _confirm;

    /// <summary>
    /// Keeps the cloned "rack" keyword so a later Terminal.Start recognises its own alias and
    /// refreshes it instead of backing off.
    /// </summary>
    private static TerminalKeyword _alias;

    internal static void Register()
    {
        var network = NetworkManager.Singleton;
        // A second call, or one made before the NetworkManager exists, does nothing.
        if (_rack is not null || network is null) return;

        var model = Assets.Load<GameObject>("HP_GunRack");
        // The MeshFilter becomes the mount's mainMesh and the BoxCollider its placement collider,
        // which Fit and SnapToWall cast to BoxCollider, so a model missing either is rejected.
        if (model is null
            || model.GetComponent<MeshFilter>() is null
            || model.GetComponent<BoxCollider>() is null)
        {
            Plugin.Log.LogError("Dalbedex's Weapons: HP_GunRack mesh or placement collider missing from the bundle.");
            return;
        }

        // The template lives under an inactive, persistent parent so the instantiated copy stays
        // dormant and survives scene loads while acting only as a prefab.
        var host = new GameObject("HazardPay.FurniturePrefabs");
        host.SetActive(false);
        Object.DontDestroyOnLoad(host);
        var rack = Object.Instantiate(model, host.transform, false);
        rack.name = "HP_GunRack";
        rack.layer = LayerMask.NameToLayer("PlaceableShipObjects");
        rack.tag = "PlaceableObject";

        var identity = rack.AddComponent<NetworkObject>();
        // Writes the private hash field by reflection with a value derived from the plugin GUID
        // and a fixed suffix, rather than a runtime-generated id, so the prefab gets an id that
        // does not depend on load order.
        typeof(NetworkObject).GetField("GlobalObjectIdHash", AccessTools.all)
            .SetValue(identity, Registry.StableHash(PluginInfo.Guid + ".HP_GunRack"));

        var parent = rack.AddComponent<AutoParentToShip>();
        parent.overrideOffset = true;
        parent.positionOffset = DefaultOffset;
        parent.rotationOffset = DefaultRotation;

        // Wall placement on, counter placement off; Fit and SnapToWall compute the wall pose
        // themselves.
        var mount = rack.AddComponent<GunRackMount>();
        mount.parentObject = parent;
        mount.mainMesh = rack.GetComponent<MeshFilter>();
        mount.mainTransform = rack.transform;
        mount.placeObjectCollider = rack.GetComponent<BoxCollider>();
        mount.AllowPlacementOnWalls = true;
        mount.AllowPlacementOnCounters = false;
        mount.overrideWallOffset = true;

        // Loaded prefabs arrive without an AudioMixerGroup — borrow both the place sound and the output group from an existing placeable.
        var soundSource = rack.AddComponent<AudioSource>();
        soundSource.playOnAwake = false;
        soundSource.spatialBlend = 1f;
        // The donor is the first registered network prefab whose PlaceableShipObject, inactive
        // children included, has a place sound; if none is found the SFX stays null and
        // PrepareMount falls back to the build manager's begin-placement sound.
        var donor = network.NetworkConfig.Prefabs.Prefabs
                        .Where(p => p.Prefab is not null)
                        .Select(p => p.Prefab.GetComponentInChildren<PlaceableShipObject>(true))
                        .FirstOrDefault(p => p is not null && p.placeObjectSFX is not null);
        if (donor is not null)
        {
            mount.placeObjectSFX = donor.placeObjectSFX;
            soundSource.outputAudioMixerGroup = donor.GetComponent<AudioSource>()?.outputAudioMixerGroup;
        }

        network.AddNetworkPrefab(rack);
        _rack = new UnlockableItem
        {
            unlockableName = Name,
            prefabObject = rack,
            unlockableType = 1,
            IsPlaceable = true,
            spawnPrefab = true,
            alwaysInStock = true,
            canBeStored = true,
            maxNumber = 1,
        };

        _quote = Node("GunRackOrder", "Order a wall-mounted gun rack for [totalCost]?\n\nCONFIRM or DENY.\n\n");
        _confirm = Node("GunRackOrdered", "The gun rack is aboard. Your balance is [playerCredits].\n\n");
        var info = Node("GunRackInfo", "GUN RACK\n\nWall-mounted ship decoration. Aim at a wall in build mode to move it. The cradles are decorative.\n\n");
        // The store price comes from the settings once, here; later changes go through ApplyPrice.
        LethalLib.Modules.Unlockables.RegisterUnlockable(
            _rack, LethalLib.Modules.StoreType.Decor, _quote, _confirm, info, Settings.Current.RackPrice);
    }

    private static TerminalNode Node(string name, string text)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.name = name;
        // clearPreviousText makes each node replace the terminal screen rather than append to it.
        node.clearPreviousText = true;
        node.displayText = text;
        return node;
    }

    /// <summary>
    /// Position of the rack in the round's unlockables list, matched by name; -1 when there is no
    /// round, no list or no entry. The terminal's buy noun is found by matching this value against
    /// shipUnlockableID.
    /// </summary>
    private static int Index => StartOfRound.Instance?.unlockablesList?.unlockables is { } list
        ? list.FindIndex(u => u?.unlockableName == Name)
        : -1;

    /// <summary>
    /// Updates every place the price is stored: the LethalLib record, the quote and confirm nodes,
    /// the shop selection node and each of its options that buys an unlockable. For example,
    /// ApplyPrice(60) sets all of them to 60. The shop node may still be null before LethalLib has
    /// built it, so the method stops early then.
    /// </summary>
    internal static void ApplyPrice(int price)
    {
        if (_rack is null) return;
        var registered = LethalLib.Modules.Unlockables.registeredUnlockables.Find(r => r.unlockable == _rack);
        if (registered is not null) registered.price = price;
        _quote.itemCost = _confirm.itemCost = price;
        if (_rack.shopSelectionNode is not { } node) return;
        node.itemCost = price;
        if (node.terminalOptions is null) return;
        foreach (var option in node.terminalOptions)
            if (option?.result is { buyUnlockable: true } result) result.itemCost = price;
    }

    internal static string Give()
    {
        var round = StartOfRound.Instance;
        var index = Index;
        var terminal = Object.FindObjectOfType<Terminal>();
        // Only the host can act, and only once the rack is in the unlockables list and a terminal
        // exists.
        if (!Net.IsHost || index < 0 || terminal is null) return "Host a lobby with a terminal first.";

        var found = round.unlockablesList.unlockables[index];
        // Storage is checked before ownership, so a stored rack is brought back rather than
        // reported as already aboard.
        if (found.inStorage)
        {
            round.ReturnUnlockableFromStorageServerRpc(index);
            return "Gun rack returned from storage.";
        }

        if (found.hasBeenUnlockedByPlayer) return "Gun rack already aboard.";
        round.BuyShipUnlockableServerRpc(index, terminal.groupCredits);
        return "Gun rack unlocked.";
    }

    // Adds a "rack" alias beside the rack's buy noun and lists it among the decorations.
    [HarmonyPatch(typeof(Terminal), "Start"), HarmonyPostfix]
    private static void TerminalReady(Terminal __instance)
    {
        // Does nothing until the rack has an index; the original noun is whichever buy noun leads
        // to a node for that unlockable id.
        var index = Index;
        if (index < 0) return;
        var buy = __instance.terminalNodes.allKeywords.FirstOrDefault(k => k is not null && k.word == "buy");
        var original = buy?.compatibleNouns.FirstOrDefault(n => n?.result is not null && n.result.shipUnlockableID == index)?.noun;
        if (original is not null) AddRackAlias(__instance, original);
        ListDecoration(__instance);
    }

    private static void AddRackAlias(Terminal terminal, TerminalKeyword original)
    {
        var all = terminal.terminalNodes.allKeywords;
        var existing = all.FirstOrDefault(k => k is not null && k.word == "rack");
        // A "rack" keyword that is not the cached alias belongs to something else, so it is left
        // alone; one that is the cached alias only has its noun results refreshed.
        if (existing is not null && existing != _alias) return;
        if (existing is null)
        {
            _alias = Object.Instantiate(original);
            _alias.word = "rack";
            terminal.terminalNodes.allKeywords = all.Append(_alias).ToArray();
        }

        // Iterates the keyword array from before the alias was appended, which is enough because
        // only the buy and info verbs are needed.
        foreach (var verb in all.Where(k => k is not null && (k.word == "buy" || k.word == "info")))
        {
            var noun = verb.compatibleNouns.FirstOrDefault(n => n?.noun == original);
            if (noun is null) continue;
            var alias = verb.compatibleNouns.FirstOrDefault(n => n?.noun == _alias);
            // Adds the alias beside the original noun with the same result node, or repoints an
            // existing alias entry to the current result.
            if (alias is null) verb.compatibleNouns = verb.compatibleNouns.Append(new CompatibleNoun(_alias, noun.result)).ToArray();
            else alias.result = noun.result;
        }
    }

    /// <summary>
    /// Runs after each decor rotation and from TerminalReady, so the rack stays in the selection;
    /// the Contains check prevents duplicates.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "RotateShipDecorSelection"), HarmonyPostfix]
    private static void ListDecoration(Terminal __instance)
    {
        var node = _rack?.shopSelectionNode;
        if (node is not null && !__instance.ShipDecorSelection.Contains(node))
            __instance.ShipDecorSelection.Add(node);
    }

    [HarmonyPatch(typeof(AutoParentToShip), "Awake"), HarmonyPrefix]
    private static void PrepareMount(AutoParentToShip __instance)
    {
        // Only rack instances are touched; other AutoParentToShip objects pass through unchanged.
        if (!__instance.TryGetComponent(out GunRackMount mount)) return;
        RackHulls.Default(out __instance.positionOffset, out float y);
        // When set, GunRackMount.LateUpdate runs one Fit with keepCurrent once networking is
        // ready.
        mount.CheckAfterRefit = RackHulls.Enabled;
        __instance.rotationOffset = new Vector3(0f, y, 0f);
        var index = Index;
        // Skipped when Index is -1, leaving the ids as they were.
        if (index >= 0) mount.unlockableID = __instance.unlockableID = index;
        if (mount.placeObjectSFX is null && ShipBuildModeManager.Instance is { } manager)
            mount.placeObjectSFX = manager.beginPlacementSFX;
    }

    [HarmonyPatch(typeof(StartOfRound), "SpawnUnlockable"), HarmonyPrefix]
    private static void PrepareStoredRotation(StartOfRound __instance, int unlockableIndex, bool useSavedPositionData)
    {
        // Applies only to spawns without saved position data.
        if (useSavedPositionData) return;
        var unlockable = __instance.unlockablesList.unlockables[unlockableIndex];
        // A placed rack with zero rotation gets a 360 degree yaw: the same orientation, but no
        // longer equal to Vector3.zero.
        if (unlockable.unlockableName == Name
            && unlockable.placedPosition != Vector3.zero
            && unlockable.placedRotation == Vector3.zero) unlockable.placedRotation = new Vector3(0, 360, 0);
    }

    [HarmonyPatch(typeof(StartOfRound), "SpawnUnlockable"), HarmonyPostfix]
    private static void ChooseInitialWall(StartOfRound __instance, int unlockableIndex)
    {
        // Server only, and only for a spawned rack the player has never moved, so a chosen
        // position is not overridden.
        var unlockable = __instance.unlockablesList.unlockables[unlockableIndex];
        if (unlockable.unlockableName != Name
            || !__instance.IsServer
            || !__instance.SpawnedShipUnlockables.TryGetValue(unlockableIndex, out var item)
            || !item.TryGetComponent(out GunRackMount mount)) return;
        if (unlockable.hasBeenMoved) return;
        Fit(mount, false);
    }

    /// <summary>
    /// Tries poses in order and stops at the first that is placed: the current pose when
    /// keepCurrent is set, the RackHulls pose when custom, a ray back toward the wall from in front
    /// of that pose, when custom sideways shifts of 0.4 m alternating sides up to ±3.2 m, and
    /// finally rays from the room centre along the ship's four horizontal axes. If all fail it logs
    /// a warning and the rack stays where it is.
    /// </summary>
    internal static void Fit(GunRackMount mount, bool keepCurrent)
    {
        var round = StartOfRound.Instance;
        var ship = round.elevatorTransform;
        var box = (BoxCollider)mount.placeObjectCollider;
        var room = round.shipInnerRoomBounds.bounds;
        var manager = ShipBuildModeManager.Instance;
        if (manager is null) return;

        var surfaces = LayerMask.GetMask("Default", "Room", "Colliders");
        var obstacles = surfaces | LayerMask.GetMask("PlacementBlocker", "PlaceableShipObjects");
        var custom = RackHulls.Default(out var refit, out var customYaw);
        var refitRotation = ship.rotation * Quaternion.Euler(0, customYaw, 0);
        var refitRoot = ship.TransformPoint(refit);
        // Point 1 m in front of the default pose at collider-centre height, so a ray cast backward
        // from it meets the wall behind the pose.
        var refitMount = refitRoot + refitRotation * new Vector3(box.center.x, box.center.y, 1f);
        var parent = mount.parentObject;

        bool Supported(Vector3 pos, Quaternion rot)
        {
            // Casts 0.20 m back from 0.12 m in front of the pose, so a wall must lie within 0.08 m
            // behind it; its normal must match the rack's forward to a dot above 0.98, about 11.5
            // degrees.
            var support = pos + rot * new Vector3(box.center.x, box.center.y, 0.12f);
            if (!Physics.Raycast(support, rot * Vector3.back, out var hit, 0.20f, surfaces, QueryTriggerInteraction.Ignore)
                || (custom && !RackHulls.IsWall(hit.transform, ship))
                || Vector3.Dot(hit.normal, rot * Vector3.forward) <= 0.98f
                || !ClearAt(pos, rot, box, room, obstacles)) return false;
            return !custom || FreeApproach(pos, rot, box, room, obstacles);
        }

        bool Place(Vector3 pos, Quaternion rot)
        {
            // Applies the pose locally and re-parents; the ServerRpc is sent only when the object
            // is spawned.
            manager.PlaceShipObject(pos, rot.eulerAngles, mount, false);
            parent.MoveToOffset();
            if (parent.IsSpawned) manager.PlaceShipObjectServerRpc(pos, rot.eulerAngles, parent.NetworkObject, (int)NetworkManager.Singleton.LocalClientId);
            return true;
        }

        bool TryWall(Vector3 start, Vector3 direction, float distance)
        {
            if (WallPose(new Ray(start, direction), distance, surfaces, obstacles, box, room, out var pos, out var rot, custom ? ship : null)
                && (!custom || FreeApproach(pos, rot, box, room, obstacles))) return Place(pos, rot);
            return false;
        }

        parent.MoveToOffset();
        // Makes the physics queries below see the transform that MoveToOffset just changed.
        Physics.SyncTransforms();
        var wasEnabled = box.enabled;
        // Exclude the placement collider from its own overlap checks.
        box.enabled = false;
        try
        {
            if (keepCurrent && Supported(parent.transform.position, parent.transform.rotation)) return;
            if (custom && Supported(refitRoot, refitRotation))
            {
                Place(refitRoot, refitRotation);
                return;
            }

            var forward = refitRotation * Vector3.back;
            // The custom search reaches only 1.18 m, so it stays near the default spot; otherwise
            // the reach is 3 m.
            if (room.Contains(refitMount) && TryWall(refitMount, forward, custom ? 1.18f : 3)) return;
            if (custom)
            {
                var axis = refitRotation * Vector3.right;
                for (var step = 1; step <= 8; step++)
                {
                    foreach (var sign in new[] { 1, -1 })
                    {
                        var start = refitMount + axis * (sign * step * 0.4f);
                        if (room.Contains(start) && TryWall(start, forward, 1.18f)) return;
                    }
                }
            }
            // The final search reaches the length of the room's diagonal, so any wall in line can
            // be hit.
            foreach (var direction in new[] { ship.forward, -ship.forward, ship.right, -ship.right })
                if (TryWall(room.center, direction, room.size.magnitude)) return;
            Plugin.Log.LogWarning("Dalbedex's Weapons: no clear replacement wall found for the gun rack.");
        }
        finally
        {
            // Restored even after an early return from inside the try block.
            box.enabled = wasEnabled;
        }
    }

    // Aims at any wall face in view, not bound to the vanilla preview's snap slots.
    [HarmonyPatch(typeof(ShipBuildModeManager), "Update"), HarmonyPostfix]
    private static void SnapToWall(ShipBuildModeManager __instance, PlaceableShipObject ___placingObject,
        int ___placementMask, int ___placementMaskAndBlockers, ref bool ___CanConfirmPosition)
    {
        // Acts only in build mode while the object being placed is a rack.
        if (!__instance.InBuildMode || ___placingObject is not GunRackMount mount) return;
        var cam = GameNetworkManager.Instance.localPlayerController.gameplayCamera.transform;
        var ghost = __instance.ghostObject;
        // The rack's own layer joins the blockers, so other placed ship objects make a spot red;
        // reach from the camera is 4 m.
        var pose = WallPose(
            new Ray(cam.position, cam.forward), 4f,
            ___placementMask, ___placementMaskAndBlockers | (1 << mount.gameObject.layer),
            (BoxCollider)mount.placeObjectCollider, StartOfRound.Instance.shipInnerRoomBounds.bounds,
            out var pos, out var rot);
        ___CanConfirmPosition = pose;
        // Snap whenever a wall was hit; the ghost's colour shows whether the spot is clear.
        if (!rot.Equals(default(Quaternion))) ghost.SetPositionAndRotation(pos, rot);
        __instance.ghostObjectRenderer.sharedMaterial = ___CanConfirmPosition
            ? __instance.ghostObjectGreen : __instance.ghostObjectRed;
    }

    /// <summary>
    /// Accepts only surfaces whose normal has a vertical component below 0.1, within about 5.7
    /// degrees of vertical; with a ship given, RackHulls.IsWall must also approve the hit. The pose
    /// faces out along the normal, sits 3 mm off the wall, and centres the collider's x and y on
    /// the hit point. pos and rot are set even when the spot is not clear, which SnapToWall relies
    /// on.
    /// </summary>
    private static bool WallPose(Ray ray, float reach, int surfaces, int obstacles,
        BoxCollider box, Bounds room, out Vector3 pos, out Quaternion rot, Transform ship = null)
    {
        pos = default;
        rot = default;
        if (!Physics.Raycast(ray, out var hit, reach, surfaces, QueryTriggerInteraction.Ignore)
            || Mathf.Abs(Vector3.Dot(hit.normal, Vector3.up)) >= 0.1f
            || (ship is not null && !RackHulls.IsWall(hit.transform, ship))) return false;

        rot = Quaternion.LookRotation(hit.normal, Vector3.up);
        pos = hit.point + hit.normal * 0.003f - rot * new Vector3(box.center.x, box.center.y, 0);
        return ClearAt(pos, rot, box, room, obstacles);
    }

    private static bool ClearAt(Vector3 pos, Quaternion rot, BoxCollider box, Bounds room, int obstacles)
    {
        // Only the collider's centre is tested against the room bounds; FreeApproach checks the
        // corners.
        var center = pos + rot * box.center;
        // Shrink slightly so touching the wall surface does not count as overlap.
        return room.Contains(center)
            && !Physics.CheckBox(center, box.size * 0.5f - Vector3.one * 0.002f,
                rot, obstacles, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Requires all eight collider corners inside the room, a 0.6 m cube centred 0.4 m past the
    /// front face free of obstacles, and no InteractTrigger within a box reaching 0.6 m forward of
    /// the front face. For a half-depth of 0.1 m the cube's centre lies 0.5 m in front of the
    /// collider centre.
    /// </summary>
    private static bool FreeApproach(Vector3 pos, Quaternion rot, BoxCollider box, Bounds room, int obstacles)
    {
        var center = pos + rot * box.center;
        var half = box.size * 0.5f;
        for (var x = -1; x <= 1; x += 2)
            for (var y = -1; y <= 1; y += 2)
                for (var z = -1; z <= 1; z += 2)
                    if (!room.Contains(center + rot * new Vector3(x * half.x, y * half.y, z * half.z))) return false;

        var leg = center + rot * Vector3.forward * (half.z + 0.4f);
        if (!room.Contains(leg) || Physics.CheckBox(leg, new Vector3(0.3f, 0.3f, 0.3f),
            rot, obstacles, QueryTriggerInteraction.Ignore)) return false;

        const int allLayers = -1;
        // Triggers on every layer are included so the rack cannot cover something players interact
        // with.
        foreach (var hit in Physics.OverlapBox(center + rot * Vector3.forward * 0.30f,
            half + new Vector3(0, 0, 0.30f), rot, allLayers, QueryTriggerInteraction.Collide))
            if (hit.GetComponentInParent<InteractTrigger>() is not null) return false;
        return true;
    }
}

internal sealed class GunRackMount : PlaceableShipObject
{
    /// <summary>
    /// Set by PrepareMount; LateUpdate checks it each frame until its conditions are met.
    /// </summary>
    internal bool CheckAfterRefit;

    private void LateUpdate()
    {
        if (!CheckAfterRefit || !parentObject.IsSpawned
            || ShipBuildModeManager.Instance is null || !Net.Ready) return;
        // Cleared before acting, so the check runs at most once per instance.
        CheckAfterRefit = false;
        // The host fits locally and keeps the current pose if it is still supported; a client asks
        // over the network by the object's id.
        if (Net.IsHost) GunRack.Fit(this, true);
        else Net.RequestRackPose(parentObject.NetworkObjectId);
    }
}
