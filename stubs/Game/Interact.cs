// Stand-in for the game's InteractTrigger (with its InteractEvent) and ItemCharger (charges the held item:
// a full Battery, then ChargeBatteries, 0.75 s after the interaction, as the game does).
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class InteractEvent
{
    private readonly List<Action<PlayerControllerB>> _listeners = new List<Action<PlayerControllerB>>();

    public void AddListener(Action<PlayerControllerB> call) => _listeners.Add(call);

    public void Invoke(PlayerControllerB player)
    {
        foreach (Action<PlayerControllerB> call in _listeners.ToArray()) call(player);
    }
}

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public bool specialCharacterAnimation;
    public bool isBeingHeldByPlayer;
    public string hoverTip = "Interact : [E]";
    public string disabledHoverTip = "";
    public InteractEvent onInteract = new InteractEvent();

    // For a reader: every player that interacted.
    public readonly List<PlayerControllerB> Interactions = new List<PlayerControllerB>();

    private float _held;

    public void Interact(Transform playerTransform)
    {
        if (!interactable) return;
        PlayerControllerB player = playerTransform != null ? playerTransform.GetComponent<PlayerControllerB>() : null;
        Interactions.Add(player);
        onInteract.Invoke(player);
    }

    // Fills the hold bar over timeToHold; true once it is full.
    public bool HoldInteractionFill(float timeToHold, float speedMultiplier = 1f)
    {
        isBeingHeldByPlayer = true;
        _held += Time.deltaTime * speedMultiplier;
        if (_held < timeToHold) return false;
        _held = 0f;
        return true;
    }

    public void StopInteraction()
    {
        isBeingHeldByPlayer = false;
        _held = 0f;
    }
}

public class ItemCharger : NetworkBehaviour
{
    public InteractTrigger triggerScript;

    // For a reader: every item charged.
    public readonly List<GrabbableObject> Charged = new List<GrabbableObject>();

    private void Start()
    {
        if (triggerScript != null) triggerScript.onInteract.AddListener(_ => ChargeItem());
    }

    private void Update()
    {
        if (triggerScript == null || GameNetworkManager.Instance == null) return;
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        if (player == null) return;
        GrabbableObject held = player.currentlyHeldObjectServer;
        triggerScript.interactable = held != null && held.itemProperties != null && held.itemProperties.requiresBattery;
    }

    public void ChargeItem()
    {
        PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        GrabbableObject held = player != null ? player.currentlyHeldObjectServer : null;
        if (held == null || held.itemProperties == null || !held.itemProperties.requiresBattery) return;
        StartCoroutine(ChargeItemDelayed(held));
    }

    private IEnumerator ChargeItemDelayed(GrabbableObject itemToCharge)
    {
        yield return new WaitForSeconds(0.75f);
        if (itemToCharge == null) yield break;
        // Unlike the game, charging plays no animation or zap sound and is not synced to other
        // clients; only this client's item changes.
        itemToCharge.insertedBattery = new Battery(false, 1f);
        itemToCharge.ChargeBatteries();
        Charged.Add(itemToCharge);
    }
}
