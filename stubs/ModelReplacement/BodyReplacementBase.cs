// Stand-in for ModelReplacementAPI's BodyReplacementBase, ViewStateManager and ViewState: a
// replacement body on a player. Each LateUpdate it takes the player's held item and
// UpdateItemTransform puts that item in the replacement's hand (itemHolder), as the real one does
// from its update. Nothing is drawn.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement;

public enum ViewState
{
    None,
    ThirdPerson,
    FirstPerson,
    Debug,
}

// How the body is being seen; set State to change it.
public class ViewStateManager
{
    public ViewState State = ViewState.ThirdPerson;

    public ViewState GetViewState() => State;
}

public class BodyReplacementBase : MonoBehaviour
{
    public PlayerControllerB controller;
    public GrabbableObject heldItem;
    public ViewStateManager viewState = new ViewStateManager();
    // The replacement model's hand, where a held item goes.
    public Transform itemHolder;

    private void LateUpdate()
    {
        if (controller != null) heldItem = controller.currentlyHeldObjectServer;
        UpdateItemTransform();
    }

    // Kept out of line so a Harmony patch on it takes when LateUpdate calls it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void UpdateItemTransform()
    {
        if (heldItem == null || itemHolder == null) return;
        heldItem.transform.SetPositionAndRotation(itemHolder.position, itemHolder.rotation);
    }
}
