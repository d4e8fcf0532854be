// Stand-in for the game's GrabbableObject: an item's state, its virtual hooks, and the few engine-side steps
// (falling to the floor, following the hand that holds it, battery drain, using it from the owner's input).
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    // Layers an item falls onto: Default, Room, Colliders and the ship's floor layer, as the game's mask.
    private const int FloorMask = 268437761;

    public Item itemProperties;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool deactivated;
    public Transform parentObject;
    public Vector3 targetFloorPosition;
    public Vector3 startFallingPosition;
    public float fallTime;
    public bool hasHitGround;
    public bool reachedFloorTarget;
    public int scrapValue;
    public bool itemUsedUp;
    public PlayerControllerB playerHeldBy;
    public bool isPocketed;
    public bool isBeingUsed;
    public bool isHeld;
    public bool heldByPlayerOnServer;
    public float useCooldown;
    public float currentUseCooldown;
    public MeshRenderer mainObjectRenderer;
    public Transform radarIcon;
    public bool isInFactory = true;
    public bool isInElevator;
    public bool isInShipRoom;
    public bool scrapPersistedThroughRounds;
    public Battery insertedBattery;
    public Collider[] propColliders;
    public Vector3 originalScale;

    public virtual void Start()
    {
        propColliders = GetComponentsInChildren<Collider>();
        originalScale = transform.localScale;
        if (itemProperties != null && itemProperties.requiresBattery && insertedBattery == null)
            insertedBattery = new Battery(false, 1f);
        if (isHeld || parentObject != null) return;
        if (itemProperties != null && itemProperties.itemSpawnsOnGround && fallTime < 1f)
        {
            startFallingPosition = transform.localPosition;
            FallToGround();
        }
        else
        {
            fallTime = 1f;
            hasHitGround = true;
            reachedFloorTarget = true;
            targetFloorPosition = transform.localPosition;
        }
    }

    public virtual void Update()
    {
        if (currentUseCooldown >= 0f) currentUseCooldown -= Time.deltaTime;
        if (isBeingUsed && itemProperties != null && itemProperties.requiresBattery && insertedBattery != null && IsOwner)
        {
            if (insertedBattery.charge > 0f)
            {
                if (!itemProperties.itemIsTrigger)
                    insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - Time.deltaTime / itemProperties.batteryUsage);
            }
            else if (!insertedBattery.empty)
            {
                insertedBattery.empty = true;
                isBeingUsed = false;
                UseUpBatteries();
            }
        }
        if (isHeld || parentObject != null) return;
        if (fallTime < 1f)
        {
            reachedFloorTarget = false;
            fallTime = Mathf.Clamp01(fallTime + Time.deltaTime * 4f);
            transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
            if (fallTime >= 1f && !hasHitGround)
            {
                hasHitGround = true;
                OnHitGround();
            }
            return;
        }
        if (!reachedFloorTarget)
        {
            reachedFloorTarget = true;
            if (!hasHitGround)
            {
                hasHitGround = true;
                OnHitGround();
            }
        }
    }

    public virtual void LateUpdate()
    {
        if (parentObject != null)
        {
            transform.rotation = parentObject.rotation;
            if (itemProperties != null)
            {
                transform.Rotate(itemProperties.rotationOffset);
                transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
            }
            else
            {
                transform.position = parentObject.position;
            }
        }
        if (radarIcon != null) radarIcon.position = transform.position;
    }

    // Drops the item from where it is onto the floor below it (positions in the parent's space, as the game keeps them).
    public void FallToGround(bool randomizePosition = false)
    {
        // randomizePosition is ignored in this stub; in the game it scatters the landing spot a
        // little around the floor point below the item.
        fallTime = 0f;
        hasHitGround = false;
        Vector3 from = transform.position;
        Vector3 to = from;
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, 80f, FloorMask, QueryTriggerInteraction.Ignore))
            to = hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f);
        targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(to) : to;
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }

    public virtual void ItemInteractLeftRight(bool right)
    {
    }

    public virtual void EquipItem()
    {
    }

    public virtual void PocketItem()
    {
    }

    public virtual void DiscardItem()
    {
        if (IsOwner && playerHeldBy != null && HUDManager.Instance != null
            && GameNetworkManager.Instance != null && playerHeldBy == GameNetworkManager.Instance.localPlayerController)
            HUDManager.Instance.ClearControlTips();
    }

    public virtual void GrabItem()
    {
    }

    public virtual void OnHitGround()
    {
    }

    public virtual void ChargeBatteries()
    {
    }

    public virtual void UseUpBatteries()
    {
        isBeingUsed = false;
    }

    public virtual int GetItemDataToSave()
    {
        return 0;
    }

    public virtual void LoadItemSaveData(int saveData)
    {
    }

    public virtual void SetControlTipsForItem()
    {
        if (HUDManager.Instance != null && itemProperties != null)
            HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
    }

    public virtual void EnableItemMeshes(bool enable)
    {
        foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>())
            r.enabled = enable;
        foreach (SkinnedMeshRenderer r in GetComponentsInChildren<SkinnedMeshRenderer>())
            r.enabled = enable;
    }

    public void EnablePhysics(bool enable)
    {
        if (propColliders == null) propColliders = GetComponentsInChildren<Collider>();
        foreach (Collider c in propColliders)
            if (c != null) c.enabled = enable;
    }

    // The item leaves the hand for good (used up): it is despawned on the host, destroyed elsewhere.
    public void DestroyObjectInHand(PlayerControllerB playerHolding)
    {
        isHeld = false;
        isPocketed = false;
        heldByPlayerOnServer = false;
        parentObject = null;
        playerHeldBy = null;
        deactivated = true;
        if (IsSpawned && IsServer) NetworkObject.Despawn();
        else Destroy(gameObject);
    }

    // The owner's use of the item, as the player's ActivateItem input reaches it.
    public void UseItemOnClient(bool buttonDown = true)
    {
        if (!IsOwner) return;
        if (RequireCooldown() || !UseItemBatteries(buttonDown)) return;
        // ItemActivate runs only on the owner's client here; the game also sends the activation
        // through a server RPC so the other clients run it too.
        ItemActivate(isBeingUsed, buttonDown);
    }

    public void ItemInteractLeftRightOnClient(bool right)
    {
        if (!IsOwner) return;
        if (RequireCooldown() || !UseItemBatteries(false, false)) return;
        ItemInteractLeftRight(right);
    }

    public bool RequireCooldown()
    {
        if (useCooldown <= 0f) return false;
        if (currentUseCooldown > 0f) return true;
        currentUseCooldown = useCooldown;
        return false;
    }

    private bool UseItemBatteries(bool buttonDown, bool setPower = true)
    {
        if (itemProperties == null) return true;
        if (itemProperties.requiresBattery && (insertedBattery == null || insertedBattery.empty)) return false;
        if (!setPower) return true;
        if (itemProperties.itemIsTrigger && insertedBattery != null)
        {
            insertedBattery.charge = Mathf.Clamp(insertedBattery.charge - itemProperties.batteryUsage, 0f, 1f);
            if (insertedBattery.charge <= 0f) insertedBattery.empty = true;
            isBeingUsed = buttonDown;
        }
        else if (itemProperties.automaticallySetUsingPower)
        {
            isBeingUsed = itemProperties.holdButtonUse ? buttonDown : !isBeingUsed;
        }
        return true;
    }
}
