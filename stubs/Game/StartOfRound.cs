// Stand-in for the game's StartOfRound (the round and the ship: players, ship room, unlockables and their
// spawning), UnlockablesList, UnlockableItem and FootstepSurface.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[4];
    public Transform elevatorTransform;
    public Collider shipInnerRoomBounds;
    public UnlockablesList unlockablesList;
    public AllItemsList allItemsList;
    public Dictionary<int, GameObject> SpawnedShipUnlockables = new Dictionary<int, GameObject>();
    public FootstepSurface[] footstepSurfaces = new FootstepSurface[0];

    public bool shipHasLanded;
    public bool inShipPhase = true;
    public bool hangarDoorsClosed = true;
    public bool localPlayerUsingController;
    public int collidersAndRoomMaskAndDefault = 2305;

    // For a reader: the server calls this peer made (name and arguments), as a host would receive them.
    public readonly List<(string Name, object[] Args)> ServerRpcs = new List<(string Name, object[] Args)>();

    private void Awake()
    {
        Instance = this;
    }

    private void OnEnable()
    {
    }

    private void OnDisable()
    {
    }

    public void SpawnUnlockable(int unlockableIndex, bool useSavedPositionData = true)
    {
        UnlockableItem unlockable = unlockablesList.unlockables[unlockableIndex];
        if (unlockable.unlockableType != 1 || !unlockable.spawnPrefab || unlockable.prefabObject == null) return;
        if (SpawnedShipUnlockables.ContainsKey(unlockableIndex)) return;
        Vector3 at = elevatorTransform != null ? elevatorTransform.position : Vector3.zero;
        Quaternion rot = elevatorTransform != null ? elevatorTransform.rotation : Quaternion.identity;
        GameObject spawned = Instantiate(unlockable.prefabObject, at, rot);
        spawned.SetActive(true);
        PlaceableShipObject placeable = spawned.GetComponentInChildren<PlaceableShipObject>();
        AutoParentToShip parent = spawned.GetComponent<AutoParentToShip>();
        if (placeable != null) placeable.unlockableID = unlockableIndex;
        if (parent != null)
        {
            parent.unlockableID = unlockableIndex;
            if (useSavedPositionData && unlockable.hasBeenMoved && unlockable.placedPosition != Vector3.zero
                && unlockable.placedRotation != Vector3.zero && elevatorTransform != null)
            {
                parent.positionOffset = elevatorTransform.InverseTransformPoint(unlockable.placedPosition);
                parent.rotationOffset = (Quaternion.Inverse(elevatorTransform.rotation) * Quaternion.Euler(unlockable.placedRotation)).eulerAngles;
            }
            parent.MoveToOffset();
        }
        NetworkObject networkObject = spawned.GetComponent<NetworkObject>();
        if (networkObject != null && IsServer) networkObject.Spawn();
        SpawnedShipUnlockables[unlockableIndex] = spawned;
    }

    public void UnlockShipObject(int unlockableID)
    {
        UnlockableItem unlockable = unlockablesList.unlockables[unlockableID];
        unlockable.hasBeenUnlockedByPlayer = true;
        if (unlockable.spawnPrefab) SpawnUnlockable(unlockableID, false);
    }

    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        // The method has no Netcode [ServerRpc] attribute, so it runs on whichever peer calls it,
        // records the call, and buys only when that peer is the server. In the game the call is
        // sent to and handled on the server.
        ServerRpcs.Add((nameof(BuyShipUnlockableServerRpc), new object[] { unlockableID, newGroupCreditsAmount }));
        if (!IsServer) return;
        if (unlockableID < 0 || unlockableID >= unlockablesList.unlockables.Count) return;
        UnlockableItem unlockable = unlockablesList.unlockables[unlockableID];
        if (unlockable.hasBeenUnlockedByPlayer || unlockable.alreadyUnlocked) return;
        Terminal terminal = FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCreditsAmount;
        UnlockShipObject(unlockableID);
    }

    public void ReturnUnlockableFromStorageServerRpc(int unlockableID)
    {
        ServerRpcs.Add((nameof(ReturnUnlockableFromStorageServerRpc), new object[] { unlockableID }));
        if (!IsServer) return;
        if (unlockableID < 0 || unlockableID >= unlockablesList.unlockables.Count) return;
        UnlockableItem unlockable = unlockablesList.unlockables[unlockableID];
        if (!unlockable.inStorage) return;
        unlockable.inStorage = false;
        if (unlockable.spawnPrefab) SpawnUnlockable(unlockableID, true);
    }
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public GameObject prefabObject;
    public int unlockableType;
    public TerminalNode shopSelectionNode;
    public bool alwaysInStock;
    public bool IsPlaceable;
    public bool hasBeenMoved;
    public Vector3 placedPosition;
    public Vector3 placedRotation;
    public bool inStorage;
    public bool canBeStored = true;
    public int maxNumber = 1;
    public bool hasBeenUnlockedByPlayer;
    public bool alreadyUnlocked;
    public bool spawnPrefab = true;
}

[Serializable]
public class FootstepSurface
{
    public string surfaceTag;
    public AudioClip[] clips = new AudioClip[0];
    public AudioClip hitSurfaceSFX;
}
