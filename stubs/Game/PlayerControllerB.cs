// Stand-in for the game's PlayerControllerB: a player's state, its item slots (grab, switch, pocket, drop,
// destroy), damage and death, the body's holding-layer weights, and the input handlers that reach the held item. Interact_performed,
// ClickHoldInteraction and SetHoverTipAndCurrentInteractTrigger read the field `twoHanded` directly (ldarg.0;
// ldfld twoHanded), as the game's IL does, for the plug-in's transpiler.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff;

public class PlayerControllerB : NetworkBehaviour
{
    public string playerUsername = "Player";
    public ulong playerClientId;
    public ulong actualClientId;
    public bool isPlayerControlled;
    public bool isPlayerDead;
    public bool isTestingPlayer;
    public bool isHostPlayerObject;
    public int health = 100;
    public bool criticallyInjured;
    public CauseOfDeath causeOfDeath;

    public GrabbableObject[] ItemSlots = new GrabbableObject[4];
    public int currentItemSlot;
    public GrabbableObject currentlyHeldObjectServer;
    public GrabbableObject currentlyHeldObject;
    public bool isHoldingObject;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool activatingItem;
    public bool equippedUsableItemQE;
    public float carryWeight = 1f;
    public float grabDistance = 3f;
    public int interactableObjectsMask = 832;

    public Camera gameplayCamera;
    public Transform thisPlayerBody;
    public SkinnedMeshRenderer thisPlayerModel;
    public SkinnedMeshRenderer thisPlayerModelArms;
    public Animator playerBodyAnimator;
    public Transform localItemHolder;
    public Transform serverItemHolder;
    public QuickMenuManager quickMenuManager;

    public float targetFOV = 66f;
    private float cameraUp;
    public float movementSpeed = 4.6f;
    public Vector3 externalForceAutoFade;

    public bool isSprinting;
    public bool isClimbingLadder;
    public bool inSpecialInteractAnimation;
    public bool isGrabbingObjectAnimation;
    public bool inTerminalMenu;
    public bool isTypingChat;
    public bool isInHangarShipRoom;
    public bool isInElevator;
    public bool isInsideFactory;

    public InteractTrigger hoveringOverTrigger;
    public InteractTrigger previousHoveringOverTrigger;
    public bool isHoldingInteract;
    public string cursorTip = "";

    // Host-driving: mouse movement for the next PlayerLookInput (x turns the body, y the camera).
    public Vector2 lookInput;

    // For a reader: each input handler that ran (by name), the damage taken, the look sensitivity the
    // last look used, the walking speed the last Update had, and the special animation updates sent.
    public readonly List<string> HandlersRun = new List<string>();
    public readonly List<(int Damage, CauseOfDeath Cause, Vector3 Force)> DamageTaken =
        new List<(int Damage, CauseOfDeath Cause, Vector3 Force)>();
    public int LastLookSensitivity;
    public float LastMovementSpeed;
    public readonly List<(bool Special, short YVal, float Timed, bool ClimbingLadder)> SpecialAnimationUpdates =
        new List<(bool Special, short YVal, float Timed, bool ClimbingLadder)>();

    private InputActionAsset _actions;
    private InputAction _interact;

    private bool IsLocalPlayer =>
        GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;

    private void OnEnable()
    {
        _actions = IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null
            ? IngamePlayerSettings.Instance.playerInput.actions
            : InputSystem.actions;
        Hook(true);
    }

    private void OnDisable()
    {
        Hook(false);
        _actions = null;
    }

    private void Hook(bool on)
    {
        if (_actions == null) return;
        void Bind(string action, Action<InputAction.CallbackContext> performed, Action<InputAction.CallbackContext> canceled = null)
        {
            InputAction a = _actions.FindAction(action, false);
            if (a == null) return;
            if (on)
            {
                a.performed += performed;
                if (canceled != null) a.canceled += canceled;
            }
            else
            {
                a.performed -= performed;
                if (canceled != null) a.canceled -= canceled;
            }
        }
        Bind("ActivateItem", ActivateItem_performed, ActivateItem_canceled);
        Bind("ItemSecondaryUse", ItemSecondaryUse_performed);
        Bind("ItemTertiaryUse", ItemTertiaryUse_performed);
        Bind("QEItemInteract", QEItemInteract_performed);
        Bind("InspectItem", InspectItem_performed);
        Bind("Interact", Interact_performed);
        Bind("Discard", Discard_performed);
        Bind("UseUtilitySlot", UseUtilitySlot_performed);
        Bind("Emote1", Emote1_performed);
        Bind("Emote2", Emote2_performed);
        _interact = on ? _actions.FindAction("Interact", false) : null;
    }

    private void Update()
    {
        if (isPlayerControlled && !isPlayerDead) UpperBodyLayers();
        if (!IsLocalPlayer || !isPlayerControlled || isPlayerDead) return;
        LastMovementSpeed = movementSpeed;
        if (!inTerminalMenu) targetFOV = isSprinting ? 68f : 66f;
        if (gameplayCamera != null)
            gameplayCamera.fieldOfView = Mathf.Lerp(gameplayCamera.fieldOfView, targetFOV, 6f * Time.deltaTime);
        PlayerLookInput();
        isHoldingInteract = _interact != null && _interact.IsPressed();
        SetHoverTipAndCurrentInteractTrigger();
        ClickHoldInteraction();
    }

    // The body's holding layers ease in while an item is held; a one-handed item leaves the two-handed layer at 0.
    private float upperBodyAnimationsWeight;

    private void UpperBodyLayers()
    {
        if (playerBodyAnimator == null) return;
        upperBodyAnimationsWeight = Mathf.Lerp(upperBodyAnimationsWeight, isHoldingObject ? 1f : 0f, 25f * Time.deltaTime);
        float w = upperBodyAnimationsWeight;
        playerBodyAnimator.SetLayerWeight(playerBodyAnimator.GetLayerIndex("HoldingItemsRightHand"), w);
        playerBodyAnimator.SetLayerWeight(playerBodyAnimator.GetLayerIndex("HoldingItemsBothHands"),
            !isHoldingObject || twoHandedAnimation ? w : Mathf.Abs(w - 1f));
    }

    private void LateUpdate()
    {
        if (!isPlayerControlled || isPlayerDead) return;
        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.shipInnerRoomBounds != null)
        {
            isInHangarShipRoom = round.shipInnerRoomBounds.bounds.Contains(transform.position);
            isInElevator = isInHangarShipRoom;
        }
    }

    private void PlayerLookInput()
    {
        if (inTerminalMenu || gameplayCamera == null) return;
        int sensitivity = IngamePlayerSettings.Instance != null ? IngamePlayerSettings.Instance.settings.lookSensitivity : 10;
        LastLookSensitivity = sensitivity;
        Vector2 look = lookInput * 0.008f * sensitivity;
        lookInput = Vector2.zero;
        cameraUp = Mathf.Clamp(cameraUp - look.y, -80f, 60f);
        Vector3 e = gameplayCamera.transform.localEulerAngles;
        gameplayCamera.transform.localEulerAngles = new Vector3(cameraUp, e.y, e.z);
        if (look.x != 0f && thisPlayerBody != null) thisPlayerBody.Rotate(0f, look.x, 0f, Space.Self);
    }

    private bool CanUseItem()
    {
        return (isPlayerControlled || isTestingPlayer) && !isPlayerDead && currentlyHeldObjectServer != null
            && !(quickMenuManager != null && quickMenuManager.isMenuOpen) && !isGrabbingObjectAnimation
            && !inTerminalMenu && !isTypingChat
            && (!inSpecialInteractAnimation || currentlyHeldObjectServer.itemProperties.usableInSpecialAnimations);
    }

    // ---------------- input handlers ----------------

    private void ActivateItem_performed(InputAction.CallbackContext context)
    {
        HandlersRun.Add(nameof(ActivateItem_performed));
        if (!IsLocalPlayer || !CanUseItem()) return;
        if (ShipBuildModeManager.Instance != null) ShipBuildModeManager.Instance.CancelBuildMode();
        currentlyHeldObjectServer.UseItemOnClient(true);
    }

    private void ActivateItem_canceled(InputAction.CallbackContext context)
    {
        HandlersRun.Add(nameof(ActivateItem_canceled));
        if (!IsLocalPlayer || !CanUseItem() || !currentlyHeldObjectServer.itemProperties.holdButtonUse) return;
        currentlyHeldObjectServer.UseItemOnClient(false);
    }

    private void ItemSecondaryUse_performed(InputAction.CallbackContext context)
    {
        HandlersRun.Add(nameof(ItemSecondaryUse_performed));
        if (!IsLocalPlayer || !CanUseItem()) return;
        currentlyHeldObjectServer.ItemInteractLeftRightOnClient(false);
    }

    private void ItemTertiaryUse_performed(InputAction.CallbackContext context)
    {
        HandlersRun.Add(nameof(ItemTertiaryUse_performed));
        if (!IsLocalPlayer || !CanUseItem()) return;
        currentlyHeldObjectServer.ItemInteractLeftRightOnClient(true);
    }

    private void QEItemInteract_performed(InputAction.CallbackContext context)
    {
        // In this stub the handler only records its name, whereas the game's handler acts on the
        // held item when the Q or E interaction is used.
        HandlersRun.Add(nameof(QEItemInteract_performed));
    }

    private void InspectItem_performed(InputAction.CallbackContext context)
    {
        HandlersRun.Add(nameof(InspectItem_performed));
    }

    private void Interact_performed(InputAction.CallbackContext context)
    {
        HandlersRun.Add(nameof(Interact_performed));
        if (!IsLocalPlayer || !isPlayerControlled || isPlayerDead) return;
        if (isGrabbingObjectAnimation || isTypingChat || inTerminalMenu || inSpecialInteractAnimation) return;
        if (!activatingItem && BeginGrabObject()) return;
        if (hoveringOverTrigger == null || hoveringOverTrigger.holdInteraction
            || (isHoldingObject && !hoveringOverTrigger.oneHandedItemAllowed)
            || (twoHanded && (!hoveringOverTrigger.twoHandedItemAllowed || hoveringOverTrigger.specialCharacterAnimation)))
            return;
        if (!hoveringOverTrigger.interactable) return;
        hoveringOverTrigger.Interact(thisPlayerBody);
    }

    private void Discard_performed(InputAction.CallbackContext context)
    {
        HandlersRun.Add(nameof(Discard_performed));
        if (!IsLocalPlayer || !isPlayerControlled || isPlayerDead || !isHoldingObject || activatingItem) return;
        DiscardHeldObject();
    }

    private void UseUtilitySlot_performed(InputAction.CallbackContext context)
    {
        HandlersRun.Add(nameof(UseUtilitySlot_performed));
    }

    private void Emote1_performed(InputAction.CallbackContext context)
    {
        // Here this handler, like Emote2_performed, only records its name, whereas the game's
        // emote handlers start the player's emote animation.
        HandlersRun.Add(nameof(Emote1_performed));
    }

    private void Emote2_performed(InputAction.CallbackContext context)
    {
        HandlersRun.Add(nameof(Emote2_performed));
    }

    // ---------------- looking at things ----------------

    private void SetHoverTipAndCurrentInteractTrigger()
    {
        if (isGrabbingObjectAnimation || gameplayCamera == null) return;
        cursorTip = "";
        Ray ray = new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward);
        if (Physics.Raycast(ray, out RaycastHit hit, grabDistance, interactableObjectsMask) && hit.collider.gameObject.layer != 8)
        {
            GrabbableObject item = hit.collider.GetComponent<GrabbableObject>();
            if (item != null)
            {
                if (!isHoldingInteract) hoveringOverTrigger = null;
                if (twoHanded) cursorTip = "[Hands full]";
                else if (FirstEmptyItemSlot() == -1) cursorTip = "Inventory full!";
                else if (item.grabbable) cursorTip = "Grab : [E]";
                return;
            }
            InteractTrigger trigger = hit.collider.GetComponent<InteractTrigger>();
            if (trigger != null)
            {
                if (previousHoveringOverTrigger != null && previousHoveringOverTrigger != trigger)
                    previousHoveringOverTrigger.isBeingHeldByPlayer = false;
                hoveringOverTrigger = trigger;
                previousHoveringOverTrigger = trigger;
                if (!trigger.interactable) cursorTip = trigger.disabledHoverTip;
                else if (twoHanded && !trigger.twoHandedItemAllowed) cursorTip = "[Hands full]";
                else cursorTip = trigger.hoverTip;
                return;
            }
        }
        if (!isHoldingInteract) hoveringOverTrigger = null;
    }

    private void ClickHoldInteraction()
    {
        if (!isHoldingInteract || hoveringOverTrigger == null || !hoveringOverTrigger.holdInteraction)
        {
            if (hoveringOverTrigger != null) hoveringOverTrigger.StopInteraction();
            return;
        }
        if (!hoveringOverTrigger.interactable || (isHoldingObject && !hoveringOverTrigger.oneHandedItemAllowed)
            || (twoHanded && !hoveringOverTrigger.twoHandedItemAllowed))
        {
            hoveringOverTrigger.StopInteraction();
            return;
        }
        if (!hoveringOverTrigger.HoldInteractionFill(hoveringOverTrigger.timeToHold)) return;
        hoveringOverTrigger.Interact(thisPlayerBody);
    }

    // ---------------- items ----------------

    public int FirstEmptyItemSlot()
    {
        if (ItemSlots[currentItemSlot] == null) return currentItemSlot;
        for (int i = 0; i < ItemSlots.Length; i++)
            if (ItemSlots[i] == null) return i;
        return -1;
    }

    // The item the camera points at within reach is grabbed, when the hands are free for it.
    private bool BeginGrabObject()
    {
        if (twoHanded || gameplayCamera == null) return false;
        Ray ray = new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward);
        if (!Physics.Raycast(ray, out RaycastHit hit, grabDistance, interactableObjectsMask) || hit.collider.gameObject.layer == 8)
            return false;
        GrabbableObject item = hit.collider.GetComponent<GrabbableObject>();
        if (item == null || !item.grabbable || item.isHeld || item.deactivated) return false;
        return GrabObject(item);
    }

    // Puts the item in the current slot (or the first free one) and in hand, as the game's grab does on every peer.
    public bool GrabObject(GrabbableObject item)
    {
        if (item == null || isPlayerDead) return false;
        if (twoHanded) return false;
        int slot = FirstEmptyItemSlot();
        if (slot < 0) return false;
        if (item.NetworkObject != null) item.NetworkObject.OwnerClientId = actualClientId;
        item.parentObject = IsLocalPlayer ? localItemHolder : serverItemHolder;
        item.playerHeldBy = this;
        item.isHeld = true;
        item.isPocketed = false;
        item.hasHitGround = false;
        item.fallTime = 1f;
        item.reachedFloorTarget = true;
        item.isInFactory = isInsideFactory;
        if (IsServer) item.heldByPlayerOnServer = true;
        item.EnablePhysics(false);
        if (item.itemProperties != null) carryWeight += Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f);
        SwitchToItemSlot(slot, item);
        item.GrabItem();
        return true;
    }

    // Pockets what is in hand and takes the item in the slot (filling the slot first when an item is given).
    public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
    {
        GrabbableObject previous = currentlyHeldObjectServer;
        if (previous != null && slot != currentItemSlot && ItemSlots[currentItemSlot] == previous)
        {
            previous.isPocketed = true;
            previous.EnableItemMeshes(false);
            previous.PocketItem();
        }
        currentItemSlot = slot;
        if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
        GrabbableObject next = ItemSlots[slot];
        if (next == null)
        {
            currentlyHeldObjectServer = null;
            currentlyHeldObject = null;
            isHoldingObject = false;
            twoHanded = false;
            twoHandedAnimation = false;
            if (IsLocalPlayer && HUDManager.Instance != null) HUDManager.Instance.ClearControlTips();
            return;
        }
        next.playerHeldBy = this;
        next.isPocketed = false;
        next.EnableItemMeshes(true);
        currentlyHeldObjectServer = next;
        currentlyHeldObject = next;
        isHoldingObject = true;
        twoHanded = next.itemProperties != null && next.itemProperties.twoHanded;
        twoHandedAnimation = next.itemProperties != null && next.itemProperties.twoHandedAnimation;
        next.EquipItem();
        if (IsLocalPlayer && HUDManager.Instance != null)
        {
            HUDManager.Instance.ClearControlTips();
            next.SetControlTipsForItem();
        }
    }

    // Drops the item in hand where the player stands (or at placePosition); it falls to the floor below.
    public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null,
        Vector3 placePosition = default, bool matchRotationOfParent = true)
    {
        GrabbableObject item = currentlyHeldObjectServer;
        if (item == null) return;
        item.parentObject = null;
        item.isHeld = false;
        item.isPocketed = false;
        item.heldByPlayerOnServer = false;
        item.EnablePhysics(true);
        item.EnableItemMeshes(true);
        Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        Transform parent = parentObjectTo != null ? parentObjectTo.transform : isInHangarShipRoom ? ship : null;
        item.transform.SetParent(parent, true);
        if (placeObject) item.transform.position = placePosition;
        item.isInShipRoom = isInHangarShipRoom;
        item.isInElevator = isInElevator;
        item.startFallingPosition = item.transform.localPosition;
        item.FallToGround();
        item.DiscardItem();
        item.playerHeldBy = null;
        if (item.itemProperties != null) carryWeight -= Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f);
        ItemSlots[currentItemSlot] = null;
        currentlyHeldObjectServer = null;
        currentlyHeldObject = null;
        isHoldingObject = false;
        twoHanded = false;
        twoHandedAnimation = false;
        activatingItem = false;
    }

    public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false)
    {
        for (int i = 0; i < ItemSlots.Length; i++)
        {
            if (ItemSlots[i] == null) continue;
            SwitchToItemSlot(i);
            DiscardHeldObject();
        }
    }

    /// <summary>
    /// In this stub the item is destroyed only on this peer. The game's version also calls a server
    /// RPC so that the other players remove the item from their copy of this player's slots.
    /// </summary>
    public void DestroyItemInSlotAndSync(int itemSlot)
    {
        DestroyItemInSlot(itemSlot);
    }

    public void DestroyItemInSlot(int itemSlot)
    {
        GrabbableObject item = ItemSlots[itemSlot];
        if (item == null) return;
        if (currentItemSlot == itemSlot && currentlyHeldObjectServer == item)
        {
            isHoldingObject = false;
            twoHanded = false;
            twoHandedAnimation = false;
            currentlyHeldObjectServer = null;
            currentlyHeldObject = null;
            activatingItem = false;
            if (IsLocalPlayer && HUDManager.Instance != null) HUDManager.Instance.ClearControlTips();
        }
        ItemSlots[itemSlot] = null;
        if (item.itemProperties != null) carryWeight -= Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f);
        item.DestroyObjectInHand(this);
    }

    // ---------------- health ----------------

    public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
        CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false,
        Vector3 force = default)
    {
        if (isPlayerDead || !isPlayerControlled) return;
        // hasDamageSFX, callRPC and fallDamage are ignored in this stub, so no hurt sound plays
        // and nothing is sent over the network. The game plays the damage sound and syncs the new
        // health by RPC.
        DamageTaken.Add((damageNumber, causeOfDeath, force));
        health = Mathf.Clamp(health - damageNumber, 0, 100);
        if (health <= 0)
        {
            KillPlayer(force, true, causeOfDeath, deathAnimation);
            return;
        }
        criticallyInjured = health < 10;
    }

    public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
        int deathAnimation = 0, Vector3 positionOffset = default)
    {
        // In this stub a kill only drops the items and sets the death fields. bodyVelocity,
        // spawnBody, deathAnimation and positionOffset are ignored, whereas the game spawns the
        // player's dead body when spawnBody is set.
        if (isPlayerDead) return;
        DropAllHeldItems();
        health = 0;
        isPlayerDead = true;
        isPlayerControlled = false;
        this.causeOfDeath = causeOfDeath;
    }

    public void UpdateSpecialAnimationValue(bool specialAnimation, short yVal = 0, float timed = 0f, bool climbingLadder = false)
    {
        // In this stub the values are only recorded, whereas the game sends them to the server by
        // RPC so that every peer sees the special-animation state.
        SpecialAnimationUpdates.Add((specialAnimation, yVal, timed, climbingLadder));
    }
}
