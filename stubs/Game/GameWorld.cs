// Stand-in for the game's scenes and the host's hand in them (the host driver the example and tests run):
// BuildMenu (the menu scene: the NetworkManager with the vanilla item prefabs, then the MenuManager) and
// BuildShip (the ship scene: the round, the ship room, the store terminal, the item charger, the managers and
// the players), plus spawning, giving and saving items, enemies and remote players.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public static class GameWorld
{
    public const int VanillaShellAmmoId = 1410;

    // The vanilla item prefabs (by item name), their Items, and the vanilla sound clips (by clip name).
    public static readonly Dictionary<string, GameObject> VanillaPrefabs = new Dictionary<string, GameObject>();
    public static readonly Dictionary<string, Item> VanillaItems = new Dictionary<string, Item>();
    public static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

    // The ship room in the ship's (elevatorTransform's) frame: x -7..3, y 0..3.2, z -12..-4.2. The back wall's
    // room face is at z = -4.2, where the vanilla furniture spot for wall decorations is.
    public static readonly Vector3 RoomCenter = new Vector3(-2f, 1.6f, -8.1f);
    public static readonly Vector3 RoomSize = new Vector3(10f, 3.2f, 7.8f);
    public static readonly Vector3 PlayerStart = new Vector3(0f, 0f, -8f);
    public const float EyeHeight = 1.7f;

    public sealed class SavedItem
    {
        public Item Item;
        public string ItemName;
        public Vector3 Position;
        public bool HasData;
        public int Data;
    }

    // ---------------- the menu scene ----------------

    public static void BuildMenu()
    {
        VanillaPrefabs.Clear();
        VanillaItems.Clear();
        Clips.Clear();

        var network = new GameObject("NetworkManager");
        Object.DontDestroyOnLoad(network);
        NetworkManager manager = network.AddComponent<NetworkManager>();
        network.AddComponent<GameNetworkManager>();

        var holder = new GameObject("VanillaItemPrefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);

        Shovel shovel = Prefab<Shovel>(holder.transform, "Shovel", 30, 1.08f, new Vector3(0.2f, 0.2f, 1.2f), item =>
        {
            item.twoHanded = true;
            item.twoHandedAnimation = true;
            item.holdButtonUse = true;
            item.isConductiveMetal = true;
            item.isDefensiveWeapon = true;
            item.automaticallySetUsingPower = false;
            item.grabAnim = "HoldLungeShovel";
            item.toolTips = new[] { "Swing : [LMB]" };
        });
        shovel.shovelHitForce = 1;
        shovel.shovelAudio = shovel.GetComponent<AudioSource>();
        shovel.reelUp = Clip("ShovelReelUp");
        shovel.swing = Clip("ShovelSwing");
        shovel.hitSFX = new[] { Clip("ShovelHitDefault"), Clip("ShovelHitDefault2") };

        ShotgunItem shotgun = Prefab<ShotgunItem>(holder.transform, "Shotgun", 0, 1.16f, new Vector3(0.15f, 0.25f, 1.1f), item =>
        {
            item.isScrap = true;
            item.minValue = 30;
            item.maxValue = 90;
            item.twoHandedAnimation = true;
            item.isConductiveMetal = true;
            item.isDefensiveWeapon = true;
            item.saveItemVariable = true;
            item.automaticallySetUsingPower = false;
            item.grabAnim = "HoldShotgun";
            item.toolTips = new[] { "Shoot : [LMB]", "Reload : [E]", "Safety : [Q]" };
        });
        shotgun.gunAudio = shotgun.GetComponent<AudioSource>();
        shotgun.gunShootAudio = shotgun.gunAudio;
        shotgun.gunAudio.outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };
        shotgun.gunShootSFX = new[] { Clip("ShotgunBlast"), Clip("ShotgunBlast2") };
        shotgun.noAmmoSFX = Clip("ShotgunNoAmmo");
        shotgun.switchSafetyOnSFX = Clip("ShotgunSafetyOn");
        shotgun.switchSafetyOffSFX = Clip("ShotgunSafetyOff");
        shotgun.gunSafetySFX = shotgun.switchSafetyOnSFX;
        shotgun.gunReloadSFX = Clip("ShotgunReloadShell");
        shotgun.gunReloadFinishSFX = Clip("ShotgunReloadFinish");

        GunAmmo shells = Prefab<GunAmmo>(holder.transform, "Ammo", 0, 1f, new Vector3(0.08f, 0.08f, 0.12f), item =>
        {
            item.isScrap = true;
            item.minValue = 2;
            item.maxValue = 8;
        });
        shells.ammoType = VanillaShellAmmoId;

        Prefab<FlashlightItem>(holder.transform, "Flashlight", 15, 1f, new Vector3(0.08f, 0.08f, 0.25f), item =>
        {
            item.requiresBattery = true;
            item.batteryUsage = 140f;
            item.isConductiveMetal = true;
            item.toolTips = new[] { "Switch light : [LMB]" };
        });
        Prefab<FlashlightItem>(holder.transform, "Pro-flashlight", 25, 1.05f, new Vector3(0.08f, 0.08f, 0.3f), item =>
        {
            item.requiresBattery = true;
            item.batteryUsage = 300f;
            item.isConductiveMetal = true;
            item.toolTips = new[] { "Switch light : [LMB]" };
        }).flashlightTypeID = 1;

        // Gives each prefab its own GlobalObjectIdHash, counting up by one from the start value,
        // so that AddNetworkPrefab sees distinct prefabs. In Netcode for GameObjects the editor
        // computes this hash, and the field is non-public, so it is set here through reflection.
        uint hash = 0x4C430001;
        foreach (GameObject prefab in VanillaPrefabs.Values)
        {
            typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(prefab.GetComponent<NetworkObject>(), hash++);
            manager.AddNetworkPrefab(prefab);
        }

        new GameObject("MenuManager").AddComponent<MenuManager>();
    }

    // An item prefab as the game ships it: a NetworkObject, an AudioSource, the item component with its Item,
    // a scan node, a grab collider, and a "Model" child with a MeshRenderer; kept under the inactive holder.
    private static T Prefab<T>(Transform holder, string name, int price, float weight, Vector3 size, System.Action<Item> setup)
        where T : GrabbableObject
    {
        var go = new GameObject(name) { layer = 6, tag = "PhysicsProp" };
        go.transform.SetParent(holder, false);
        go.AddComponent<NetworkObject>();
        AudioSource audio = go.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        audio.maxDistance = 30f;

        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = name;
        item.itemName = name;
        item.creditsWorth = price;
        item.weight = weight;
        item.spawnPrefab = go;
        item.itemId = VanillaItems.Count + 1;
        setup(item);

        T component = go.AddComponent<T>();
        component.itemProperties = item;
        component.grabbable = true;

        var scan = new GameObject("ScanNode") { layer = 22 };
        scan.transform.SetParent(go.transform, false);
        ScanNodeProperties node = scan.AddComponent<ScanNodeProperties>();
        node.headerText = name;
        node.subText = item.isScrap ? "Value: $0" : "";
        node.nodeType = item.isScrap ? 2 : 0;

        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;

        var model = new GameObject("Model") { layer = 6 };
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshFilter>();
        MeshRenderer renderer = model.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = name + "Mat" };
        component.mainObjectRenderer = renderer;

        VanillaPrefabs[name] = go;
        VanillaItems[name] = item;
        return component;
    }

    /// <summary>
    /// Reuses a clip by name or creates a one-channel clip of 22050 samples at 44100 Hz, which is
    /// half a second with no sound data written. The game plays its own recorded clips instead.
    /// </summary>
    private static AudioClip Clip(string name)
    {
        if (!Clips.TryGetValue(name, out AudioClip clip) || clip == null)
            Clips[name] = clip = AudioClip.Create(name, 22050, 1, 44100, false);
        return clip;
    }

    // ---------------- the ship scene ----------------

    // Call after NetworkManager.Singleton.StartHost() or StartClient(). Start runs on the next Engine.Step.
    public static void BuildShip()
    {
        NetworkManager network = NetworkManager.Singleton;
        ulong localId = network != null ? network.LocalClientId : 0UL;

        var settings = new GameObject("IngamePlayerSettings");
        settings.AddComponent<IngamePlayerSettings>();
        var quickMenu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        new GameObject("SoundManager").AddComponent<SoundManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();
        RoundManager round = new GameObject("RoundManager").AddComponent<RoundManager>();
        round.spawnedScrapContainer = new GameObject("SpawnedScrap").transform;

        // The ship and its room: walls, floor and ceiling on layer 8 "Room", the room's bounds a trigger.
        var ship = new GameObject("HangarShip");
        Transform shipTransform = ship.transform;
        Wall(shipTransform, "Floor", new Vector3(-2f, -0.15f, -8.1f), new Vector3(10.6f, 0.3f, 8.4f));
        Wall(shipTransform, "Ceiling", new Vector3(-2f, 3.35f, -8.1f), new Vector3(10.6f, 0.3f, 8.4f));
        Wall(shipTransform, "BackWall", new Vector3(-2f, 1.6f, -4.05f), new Vector3(10.6f, 3.2f, 0.3f));
        Wall(shipTransform, "FrontWall", new Vector3(-2f, 1.6f, -12.15f), new Vector3(10.6f, 3.2f, 0.3f));
        Wall(shipTransform, "LeftWall", new Vector3(-7.15f, 1.6f, -8.1f), new Vector3(0.3f, 3.2f, 8.4f));
        Wall(shipTransform, "RightWall", new Vector3(3.15f, 1.6f, -8.1f), new Vector3(0.3f, 3.2f, 8.4f));
        var bounds = new GameObject("ShipInnerRoomBounds") { layer = 13 };
        bounds.transform.SetParent(shipTransform, false);
        BoxCollider roomBounds = bounds.AddComponent<BoxCollider>();
        roomBounds.isTrigger = true;
        roomBounds.center = RoomCenter;
        roomBounds.size = RoomSize;

        var build = new GameObject("ShipBuildModeManager");
        ShipBuildModeManager buildMode = build.AddComponent<ShipBuildModeManager>();
        var ghost = new GameObject("GhostObject");
        ghost.AddComponent<MeshFilter>();
        buildMode.ghostObject = ghost.transform;
        buildMode.ghostObjectMesh = ghost.GetComponent<MeshFilter>();
        buildMode.ghostObjectRenderer = ghost.AddComponent<MeshRenderer>();
        buildMode.ghostObjectGreen = new Material(Shader.Find("HDRP/Unlit")) { name = "GhostGreen" };
        buildMode.ghostObjectRed = new Material(Shader.Find("HDRP/Unlit")) { name = "GhostRed" };
        buildMode.beginPlacementSFX = Clip("ShipBuildBeginPlacement");
        buildMode.denyPlacementSFX = Clip("ShipBuildDenyPlacement");

        // The players: the local one in the room, the other three slots uncontrolled and out of the way.
        int localSlot = localId < 4 ? (int)localId : 1;
        var players = new PlayerControllerB[4];
        for (int i = 0; i < 4; i++)
        {
            players[i] = Player(i, quickMenu);
            players[i].actualClientId = (ulong)i;
        }
        PlayerControllerB local = players[localSlot];
        local.actualClientId = localId;
        local.isPlayerControlled = true;
        local.isHostPlayerObject = network != null && network.IsServer;
        local.transform.SetPositionAndRotation(shipTransform.TransformPoint(PlayerStart), shipTransform.rotation);
        if (network != null && !network.IsServer && localSlot != 0)
        {
            // A client shares the ship with the host's player.
            PlayerControllerB host = players[0];
            host.actualClientId = NetworkManager.ServerClientId;
            host.isPlayerControlled = true;
            host.transform.SetPositionAndRotation(shipTransform.TransformPoint(PlayerStart + new Vector3(-2f, 0f, 0f)), shipTransform.rotation);
        }
        if (GameNetworkManager.Instance != null)
        {
            GameNetworkManager.Instance.localPlayerController = local;
            GameNetworkManager.Instance.isHostingGame = network != null && network.IsServer;
        }

        // The round: woken only once its lists and players are in place.
        var roundObject = new GameObject("StartOfRound");
        roundObject.SetActive(false);
        StartOfRound startOfRound = roundObject.AddComponent<StartOfRound>();
        startOfRound.elevatorTransform = shipTransform;
        startOfRound.shipInnerRoomBounds = roomBounds;
        startOfRound.allPlayerScripts = players;
        startOfRound.localPlayerController = local;
        startOfRound.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        startOfRound.allItemsList.itemsList.AddRange(VanillaItems.Values);
        startOfRound.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        startOfRound.unlockablesList.unlockables.Add(new UnlockableItem
        {
            unlockableName = "Orange suit",
            unlockableType = 0,
            alreadyUnlocked = true,
            hasBeenUnlockedByPlayer = true,
            spawnPrefab = false,
        });
        startOfRound.footstepSurfaces = new[]
        {
            new FootstepSurface { surfaceTag = "Concrete", hitSurfaceSFX = Clip("HitConcrete") },
            new FootstepSurface { surfaceTag = "Metal", hitSurfaceSFX = Clip("HitMetal") },
            new FootstepSurface { surfaceTag = "Wood", hitSurfaceSFX = Clip("HitWood") },
        };
        roundObject.SetActive(true);

        // The item charger on the right wall: its trigger takes one-handed items only, as the game's does.
        var charger = new GameObject("ChargeStation") { layer = 9, tag = "InteractTrigger" };
        charger.transform.SetParent(shipTransform, false);
        charger.transform.localPosition = new Vector3(2.7f, 1.2f, -6f);
        BoxCollider chargerBox = charger.AddComponent<BoxCollider>();
        chargerBox.isTrigger = true;
        chargerBox.size = new Vector3(0.6f, 0.6f, 0.6f);
        InteractTrigger chargerTrigger = charger.AddComponent<InteractTrigger>();
        chargerTrigger.hoverTip = "Charge item : [E]";
        chargerTrigger.disabledHoverTip = "(Requires battery-powered item)";
        chargerTrigger.oneHandedItemAllowed = true;
        chargerTrigger.twoHandedItemAllowed = false;
        chargerTrigger.interactable = false;
        charger.AddComponent<ItemCharger>().triggerScript = chargerTrigger;

        // The terminal: woken only once its keywords and store are in place.
        var terminalObject = new GameObject("Terminal");
        terminalObject.SetActive(false);
        terminalObject.transform.SetParent(shipTransform, false);
        terminalObject.transform.localPosition = new Vector3(-6.5f, 1f, -10f);
        Terminal terminal = terminalObject.AddComponent<Terminal>();
        terminal.groupCredits = 60;
        terminal.terminalNodes = TerminalNodes(out Item[] store);
        terminal.buyableItemsList = store;
        terminalObject.SetActive(true);
    }

    private static void Wall(Transform ship, string name, Vector3 center, Vector3 size)
    {
        var wall = new GameObject(name) { layer = 8, tag = "Metal" };
        wall.transform.SetParent(ship, false);
        wall.transform.localPosition = center;
        wall.AddComponent<BoxCollider>().size = size;
    }

    // A player: a body collider on layer 3 "Player", the body model with its animator, the camera at eye
    // height with the local item holder in front of it, and the item holder others see.
    private static PlayerControllerB Player(int slot, QuickMenuManager quickMenu)
    {
        var body = new GameObject(slot == 0 ? "Player" : $"Player ({slot})") { layer = 3, tag = "Player" };
        body.transform.position = new Vector3(0f, -50f, slot * 3f);
        BoxCollider box = body.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1f, 0f);
        box.size = new Vector3(0.8f, 2f, 0.8f);

        var model = new GameObject("ScavengerModel") { layer = 3 };
        model.transform.SetParent(body.transform, false);
        SkinnedMeshRenderer modelRenderer = model.AddComponent<SkinnedMeshRenderer>();
        Animator animator = model.AddComponent<Animator>();
        animator.runtimeAnimatorController = BodyController();
        var arms = new GameObject("ArmsModel") { layer = 3 };
        arms.transform.SetParent(body.transform, false);
        SkinnedMeshRenderer armsRenderer = arms.AddComponent<SkinnedMeshRenderer>();

        var camera = new GameObject("MainCamera");
        camera.transform.SetParent(body.transform, false);
        camera.transform.localPosition = new Vector3(0f, EyeHeight, 0f);
        Camera gameplayCamera = camera.AddComponent<Camera>();
        gameplayCamera.fieldOfView = 66f;
        var localHolder = new GameObject("LocalItemHolder");
        localHolder.transform.SetParent(camera.transform, false);
        localHolder.transform.localPosition = new Vector3(0.3f, -0.25f, 0.5f);
        var serverHolder = new GameObject("ServerItemHolder");
        serverHolder.transform.SetParent(body.transform, false);
        serverHolder.transform.localPosition = new Vector3(0.35f, 1.3f, 0.45f);

        PlayerControllerB player = body.AddComponent<PlayerControllerB>();
        player.playerUsername = slot == 0 ? "Player" : $"Player #{slot}";
        player.playerClientId = (ulong)slot;
        player.thisPlayerBody = body.transform;
        player.thisPlayerModel = modelRenderer;
        player.thisPlayerModelArms = armsRenderer;
        player.playerBodyAnimator = animator;
        player.gameplayCamera = gameplayCamera;
        player.localItemHolder = localHolder.transform;
        player.serverItemHolder = serverHolder.transform;
        player.quickMenuManager = quickMenu;
        player.ItemSlots = new GrabbableObject[4];
        return player;
    }

    // The body's controller: the holding and shooting parameters the game's animator has, its base layer, and
    // the one- and two-handed holding layers with the clips the game's states play.
    private static RuntimeAnimatorController BodyController()
    {
        var controller = new RuntimeAnimatorController { name = "PlayerAnimator" };
        foreach (string b in new[] { "HoldShotgun", "ReloadShotgun", "ReloadShotgun2", "reelingUp", "cancelHolding", "Grab", "Walking", "Sprinting", "crouching" })
            controller.parameters.Add(new AnimatorControllerParameter { name = b, type = AnimatorControllerParameterType.Bool });
        foreach (string t in new[] { "ShootShotgun", "shovelHit", "UseHeldItem1", "SwitchHoldAnimation" })
            controller.parameters.Add(new AnimatorControllerParameter { name = t, type = AnimatorControllerParameterType.Trigger });
        controller.layers.Add(new RuntimeAnimatorController.Layer("Base Layer", 1f,
            new RuntimeAnimatorController.State("Idle", new AnimationClip { name = "Idle1" }),
            new RuntimeAnimatorController.State("Walking", new AnimationClip { name = "Walk" })));
        controller.layers.Add(new RuntimeAnimatorController.Layer("HoldingItemsRightHand", 0f,
            new RuntimeAnimatorController.State("HoldOneHanded", new AnimationClip { name = "HoldOneHanded" })));
        controller.layers.Add(new RuntimeAnimatorController.Layer("HoldingItemsBothHands", 0f,
            new RuntimeAnimatorController.State("HoldLungeShovel", new AnimationClip { name = "HoldLungeShovel" }),
            new RuntimeAnimatorController.State("HoldShotgun", new AnimationClip { name = "HoldShotgun" }),
            new RuntimeAnimatorController.State("ShootShotgun", new AnimationClip { name = "ShootShotgun" })));
        return controller;
    }

    // The store's keywords: the verbs buy and info, confirm and deny, and a noun for each vanilla store item
    // under both verbs.
    private static TerminalNodesList TerminalNodes(out Item[] store)
    {
        var nodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        TerminalKeyword buy = Keyword("buy", true);
        TerminalKeyword info = Keyword("info", true);
        TerminalKeyword confirm = Keyword("confirm", false);
        TerminalKeyword deny = Keyword("deny", false);
        deny.specialKeywordResult = Node("CancelPurchase", "Cancelled order.\n\n");
        var keywords = new List<TerminalKeyword> { buy, info, confirm, deny };

        // The store sells only these three items, while the game's store has many more. Each noun
        // is the item name in lower case with spaces turned into dashes, so Pro-flashlight is
        // typed as pro-flashlight.
        store = new[] { "Flashlight", "Shovel", "Pro-flashlight" }
            .Where(VanillaItems.ContainsKey).Select(n => VanillaItems[n]).ToArray();
        for (int i = 0; i < store.Length; i++)
        {
            Item item = store[i];
            string word = item.itemName.ToLowerInvariant().Replace(" ", "-");
            TerminalKeyword noun = Keyword(word, false);
            noun.defaultVerb = buy;
            keywords.Add(noun);
            TerminalNode ordered = Node(item.itemName + "Ordered", "Ordered [variableAmount] [itemName]. Your new balance is [playerCredits].\n\n");
            ordered.buyItemIndex = i;
            TerminalNode quote = Node(item.itemName + "Quote", "You have requested to order [itemName]. Total cost of items: [totalCost].\n\nPlease CONFIRM or DENY.\n\n");
            quote.buyItemIndex = i;
            quote.isConfirmationNode = true;
            quote.overrideOptions = true;
            quote.terminalOptions = new[] { new CompatibleNoun(confirm, ordered), new CompatibleNoun(deny, deny.specialKeywordResult) };
            buy.compatibleNouns = buy.compatibleNouns.Append(new CompatibleNoun(noun, quote)).ToArray();
            info.compatibleNouns = info.compatibleNouns
                .Append(new CompatibleNoun(noun, Node(item.itemName + "Info", item.itemName.ToUpperInvariant() + "\n\n"))).ToArray();
        }
        nodes.allKeywords = keywords.ToArray();
        return nodes;
    }

    private static TerminalKeyword Keyword(string word, bool verb)
    {
        TerminalKeyword keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
        keyword.name = word;
        keyword.word = word;
        keyword.isVerb = verb;
        return keyword;
    }

    private static TerminalNode Node(string name, string text)
    {
        TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
        node.name = name;
        node.displayText = text;
        node.clearPreviousText = true;
        return node;
    }

    // ---------------- the host's hand ----------------

    public static PlayerControllerB LocalPlayer =>
        GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    // The item's prefab by item name: the round's item list (vanilla and registered items), then the vanilla prefabs.
    public static GameObject PrefabFor(string itemName)
    {
        StartOfRound round = StartOfRound.Instance;
        Item item = round != null && round.allItemsList != null
            ? round.allItemsList.itemsList.FirstOrDefault(i => i != null && i.itemName == itemName)
            : null;
        if (item != null && item.spawnPrefab != null) return item.spawnPrefab;
        return VanillaPrefabs.TryGetValue(itemName, out GameObject prefab) ? prefab : null;
    }

    // Spawns an item (network-spawned on the host) at the position; it falls to the floor below.
    public static GrabbableObject SpawnItem(string itemName, Vector3 position)
    {
        GameObject prefab = PrefabFor(itemName);
        if (prefab == null) return null;
        Transform parent = RoundManager.Instance != null ? RoundManager.Instance.spawnedScrapContainer : null;
        GameObject spawned = Object.Instantiate(prefab, position, Quaternion.identity, parent);
        spawned.SetActive(true);
        GrabbableObject item = spawned.GetComponent<GrabbableObject>();
        item.fallTime = 0f;
        NetworkManager network = NetworkManager.Singleton;
        if (network != null && network.IsServer) spawned.GetComponent<NetworkObject>().Spawn();
        return item;
    }

    // Puts the item into the player's hands (the local player by default), as the game's grab does.
    public static bool Give(GrabbableObject item, PlayerControllerB player = null)
    {
        player = player != null ? player : LocalPlayer;
        return player != null && player.GrabObject(item);
    }

    // Takes a free player slot for a remote client (connected on the host) and puts that player in the room.
    public static PlayerControllerB AddRemotePlayer(ulong clientId, Vector3? position = null)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null) return null;
        PlayerControllerB player = round.allPlayerScripts.FirstOrDefault(p => p != null && !p.isPlayerControlled && !p.isPlayerDead);
        if (player == null) return null;
        NetworkManager network = NetworkManager.Singleton;
        if (network != null && network.IsServer && !network.ConnectedClientsIds.Contains(clientId))
            network.ConnectRemoteClient(clientId);
        player.actualClientId = clientId;
        player.isPlayerControlled = true;
        player.health = 100;
        Vector3 at = position ?? round.elevatorTransform.TransformPoint(PlayerStart + new Vector3(2f, 0f, 0f));
        player.transform.SetPositionAndRotation(at, round.elevatorTransform.rotation);
        return player;
    }

    // An enemy with its hit box (layer 19 "Enemies"), network-spawned on the host.
    public static EnemyAI SpawnEnemy(string enemyName, Vector3 position, int hp = 3, bool canBeStunned = true)
    {
        EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = enemyName;
        type.enemyName = enemyName;
        type.canBeStunned = canBeStunned;
        // The type's prefab: an inactive object whose EnemyAI keeps the starting health, as the game's does.
        var prefab = new GameObject(enemyName + "Prefab");
        prefab.SetActive(false);
        prefab.AddComponent<EnemyAI>().enemyHP = hp;
        type.enemyPrefab = prefab;
        // Builds the enemy object by hand, whereas the game's RoundManager.SpawnEnemyGameObject
        // instantiates the type's enemyPrefab.
        var enemy = new GameObject(enemyName) { layer = 19, tag = "Enemy" };
        enemy.transform.position = position;
        enemy.AddComponent<NetworkObject>();
        EnemyAI ai = enemy.AddComponent<EnemyAI>();
        ai.enemyType = type;
        ai.enemyHP = hp;
        var hitBox = new GameObject("Collision") { layer = 19, tag = "Enemy" };
        hitBox.transform.SetParent(enemy.transform, false);
        BoxCollider box = hitBox.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1f, 0f);
        box.size = new Vector3(1f, 2f, 1f);
        hitBox.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        NetworkManager network = NetworkManager.Singleton;
        if (network != null && network.IsServer) enemy.GetComponent<NetworkObject>().Spawn();
        return ai;
    }

    // Delivers what the terminal ordered: each item spawns in the ship room.
    public static List<GrabbableObject> DeliverOrders()
    {
        var delivered = new List<GrabbableObject>();
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        StartOfRound round = StartOfRound.Instance;
        if (terminal == null || round == null) return delivered;
        foreach (int index in terminal.orderedItemsFromTerminal)
        {
            if (index < 0 || index >= terminal.buyableItemsList.Length) continue;
            // The game brings orders down on its dropship outside the ship. Here each order
            // appears at once in the room, 0.5 apart along x from RoomCenter, so the third
            // delivered item lands at local (-1, 1.6, -8.1).
            GrabbableObject item = SpawnItem(terminal.buyableItemsList[index].itemName,
                round.elevatorTransform.TransformPoint(RoomCenter + new Vector3(delivered.Count * 0.5f, 0f, 0f)));
            if (item != null) delivered.Add(item);
        }
        terminal.orderedItemsFromTerminal.Clear();
        terminal.numberOfItemsInDropship = 0;
        return delivered;
    }

    // The game's save of the items: each item's kind, place and, when its Item says so, GetItemDataToSave.
    public static List<SavedItem> Save()
    {
        // Keeps the save as an in-memory list that holds each Item itself, whereas the game writes
        // the items to its save file by their index in allItemsList.
        var saved = new List<SavedItem>();
        foreach (GrabbableObject item in Object.FindObjectsOfType<GrabbableObject>())
        {
            if (item == null || item.itemProperties == null || item.deactivated || item.itemUsedUp) continue;
            bool hasData = item.itemProperties.saveItemVariable;
            saved.Add(new SavedItem
            {
                Item = item.itemProperties,
                ItemName = item.itemProperties.itemName,
                Position = item.transform.position,
                HasData = hasData,
                Data = hasData ? item.GetItemDataToSave() : 0,
            });
        }
        return saved;
    }

    // The game's load of saved items into the ship: each spawned in place, its data given to LoadItemSaveData
    // before it spawns on the network and before its Start.
    public static List<GrabbableObject> Load(IEnumerable<SavedItem> saved)
    {
        var loaded = new List<GrabbableObject>();
        StartOfRound round = StartOfRound.Instance;
        NetworkManager network = NetworkManager.Singleton;
        foreach (SavedItem entry in saved)
        {
            // Takes the prefab from the saved Item and falls back to a lookup by name. The game's
            // load finds the Item by its saved index in allItemsList instead.
            GameObject prefab = entry.Item != null && entry.Item.spawnPrefab != null ? entry.Item.spawnPrefab : PrefabFor(entry.ItemName);
            if (prefab == null) continue;
            GameObject spawned = Object.Instantiate(prefab, entry.Position, Quaternion.identity,
                round != null ? round.elevatorTransform : null);
            spawned.SetActive(true);
            GrabbableObject item = spawned.GetComponent<GrabbableObject>();
            item.fallTime = 1f;
            item.hasHitGround = true;
            item.scrapPersistedThroughRounds = true;
            item.isInElevator = true;
            item.isInShipRoom = true;
            if (entry.HasData) item.LoadItemSaveData(entry.Data);
            if (network != null && network.IsServer) spawned.GetComponent<NetworkObject>().Spawn();
            loaded.Add(item);
        }
        return loaded;
    }
}
