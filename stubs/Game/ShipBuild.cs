// Stand-in for the game's ship furniture: AutoParentToShip (an object kept at an offset in the ship),
// PlaceableShipObject, and ShipBuildModeManager (build mode, its ghost, rotating on the ReloadBatteries key,
// placing and resetting furniture). Placements are kept for a reader.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class AutoParentToShip : NetworkBehaviour
{
    public bool disableObject;
    public bool overrideOffset;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public Vector3 startingPosition;
    public Vector3 startingRotation;
    public int unlockableID = -1;

    private void Awake()
    {
        Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (!overrideOffset && ship != null)
        {
            positionOffset = ship.InverseTransformPoint(transform.position);
            rotationOffset = (Quaternion.Inverse(ship.rotation) * transform.rotation).eulerAngles;
        }
        startingPosition = positionOffset;
        startingRotation = rotationOffset;
    }

    private void LateUpdate()
    {
        if (!disableObject) MoveToOffset();
    }

    // Puts the object at its offsets in the ship's frame.
    public void MoveToOffset()
    {
        Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (ship == null) return;
        transform.rotation = ship.rotation * Quaternion.Euler(rotationOffset);
        transform.position = ship.TransformPoint(positionOffset);
    }
}

public class PlaceableShipObject : MonoBehaviour
{
    public Transform mainTransform;
    public MeshFilter mainMesh;
    public Collider placeObjectCollider;
    public AutoParentToShip parentObject;
    public AudioClip placeObjectSFX;
    public int unlockableID = -1;
    public float yOffset;
    public bool AllowPlacementOnWalls;
    public bool AllowPlacementOnCounters;
    public bool overrideWallOffset;
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;

    public bool InBuildMode;
    private PlaceableShipObject placingObject;
    private int placementMask;
    private int placementMaskAndBlockers;
    private bool CanConfirmPosition;

    public Transform ghostObject;
    public MeshFilter ghostObjectMesh;
    public MeshRenderer ghostObjectRenderer;
    public Material ghostObjectGreen;
    public Material ghostObjectRed;
    public AudioClip beginPlacementSFX;
    public AudioClip denyPlacementSFX;

    // For a reader: every placement (position, rotation, object), and the server calls made.
    public readonly List<(Vector3 Position, Vector3 Rotation, PlaceableShipObject Object)> Placed =
        new List<(Vector3 Position, Vector3 Rotation, PlaceableShipObject Object)>();
    public readonly List<(Vector3 Position, Vector3 Rotation, NetworkObject Object, int PlayerWhoMoved)> PlaceServerRpcs =
        new List<(Vector3 Position, Vector3 Rotation, NetworkObject Object, int PlayerWhoMoved)>();

    private void Awake()
    {
        Instance = this;
        placementMask = LayerMask.GetMask("Default", "Room", "Colliders");
        placementMaskAndBlockers = placementMask | LayerMask.GetMask("PlacementBlocker", "PlaceableShipObjects");
    }

    private void Update()
    {
        if (!InBuildMode) return;
        PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (placingObject == null || player == null || player.isPlayerDead || player.gameplayCamera == null || ghostObject == null)
        {
            CancelBuildMode();
            return;
        }
        Transform cam = player.gameplayCamera.transform;
        Ray ray = new Ray(cam.position, cam.forward);
        Vector3 target = Physics.Raycast(ray, out RaycastHit hit, 4f, placementMask, QueryTriggerInteraction.Ignore)
            ? hit.point
            : ray.GetPoint(4f);
        ghostObject.position = target + Vector3.up * placingObject.yOffset;
        if (IngamePlayerSettings.Instance.playerInput.actions.FindAction("ReloadBatteries", false).IsPressed())
            ghostObject.eulerAngles = new Vector3(ghostObject.eulerAngles.x, ghostObject.eulerAngles.y + Time.deltaTime * 155f, ghostObject.eulerAngles.z);
        CanConfirmPosition = PositionClear();
        if (ghostObjectRenderer != null)
            ghostObjectRenderer.sharedMaterial = CanConfirmPosition ? ghostObjectGreen : ghostObjectRed;
    }

    private bool PositionClear()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.shipInnerRoomBounds != null && !round.shipInnerRoomBounds.bounds.Contains(ghostObject.position))
            return false;
        if (!(placingObject.placeObjectCollider is BoxCollider box)) return true;
        bool was = box.enabled;
        box.enabled = false;
        bool blocked = Physics.CheckBox(ghostObject.position + ghostObject.rotation * box.center, box.size * 0.5f,
            ghostObject.rotation, placementMaskAndBlockers, QueryTriggerInteraction.Ignore);
        box.enabled = was;
        return !blocked;
    }

    // Host-driving (the game's BuildMode key on an object in view): start placing the object, its ghost where it stands.
    public void EnterBuildMode(PlaceableShipObject placeable)
    {
        if (placeable == null) return;
        placingObject = placeable;
        InBuildMode = true;
        if (ghostObject == null) ghostObject = new GameObject("GhostObject").transform;
        Transform from = placeable.parentObject != null ? placeable.parentObject.transform : placeable.transform;
        ghostObject.SetPositionAndRotation(from.position, from.rotation);
        CanConfirmPosition = false;
    }

    // Host-driving (the game's confirm key in build mode): place the object at the ghost when the spot is clear.
    public bool ConfirmBuildMode()
    {
        if (!InBuildMode || placingObject == null) return false;
        if (!CanConfirmPosition)
        {
            CancelBuildMode();
            return false;
        }
        PlaceableShipObject placing = placingObject;
        PlaceShipObject(ghostObject.position, ghostObject.eulerAngles, placing);
        if (placing.parentObject != null && placing.parentObject.IsSpawned)
            PlaceShipObjectServerRpc(ghostObject.position, ghostObject.eulerAngles, placing.parentObject.NetworkObject,
                (int)NetworkManager.Singleton.LocalClientId);
        CancelBuildMode(false);
        return true;
    }

    public void CancelBuildMode(bool cancelBeforePlacement = true)
    {
        InBuildMode = false;
        placingObject = null;
    }

    public void PlaceShipObject(Vector3 newPosition, Vector3 newRotation, PlaceableShipObject placeableObject, bool placementSFX = true)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || placeableObject == null) return;
        List<UnlockableItem> unlockables = round.unlockablesList != null ? round.unlockablesList.unlockables : null;
        if (unlockables != null && placeableObject.unlockableID >= 0 && placeableObject.unlockableID < unlockables.Count)
        {
            UnlockableItem unlockable = unlockables[placeableObject.unlockableID];
            unlockable.placedPosition = newPosition;
            unlockable.placedRotation = newRotation;
            unlockable.hasBeenMoved = true;
        }
        AutoParentToShip parent = placeableObject.parentObject;
        if (parent != null && round.elevatorTransform != null)
        {
            parent.positionOffset = round.elevatorTransform.InverseTransformPoint(newPosition);
            parent.rotationOffset = (Quaternion.Inverse(round.elevatorTransform.rotation) * Quaternion.Euler(newRotation)).eulerAngles;
        }
        if (placementSFX && placeableObject.placeObjectSFX != null)
        {
            AudioSource source = placeableObject.GetComponent<AudioSource>();
            if (source != null) source.PlayOneShot(placeableObject.placeObjectSFX);
        }
        Placed.Add((newPosition, newRotation, placeableObject));
    }

    public void PlaceShipObjectServerRpc(Vector3 newPosition, Vector3 newRotation, NetworkObject objectRef, int playerWhoMoved)
    {
        // The method has no Netcode [ServerRpc] attribute, so it runs as a plain local call that
        // only records its arguments. In the game it runs on the server, which then moves the
        // furniture for every client.
        PlaceServerRpcs.Add((newPosition, newRotation, objectRef, playerWhoMoved));
    }

    public void ResetShipObjectToDefaultPosition(PlaceableShipObject placeableObject)
    {
        if (placeableObject == null) return;
        StartOfRound round = StartOfRound.Instance;
        List<UnlockableItem> unlockables = round != null && round.unlockablesList != null ? round.unlockablesList.unlockables : null;
        if (unlockables != null && placeableObject.unlockableID >= 0 && placeableObject.unlockableID < unlockables.Count)
        {
            UnlockableItem unlockable = unlockables[placeableObject.unlockableID];
            unlockable.hasBeenMoved = false;
            unlockable.placedPosition = Vector3.zero;
            unlockable.placedRotation = Vector3.zero;
        }
        AutoParentToShip parent = placeableObject.parentObject;
        if (parent == null) return;
        parent.positionOffset = parent.startingPosition;
        parent.rotationOffset = parent.startingRotation;
    }
}
