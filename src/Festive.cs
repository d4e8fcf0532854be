/*
 * Tracks items that have a holiday prefab and swaps their look when the holiday setting changes.
 * Add registers an item and applies the current state, and Apply reapplies a new state to every
 * tracked item. Set builds the overlay under the item's "Model" child and records which original
 * renderers it covers: the named body parts for a bat, every model renderer for other items. Show
 * then turns renderers on or off from the overlay and pocket state. Failures are logged per item
 * and skipped.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HazardPay;

// Dresses the spare bat and the loose ammo boxes for the holidays and puts
// them back when it ends.
internal static class Festive
{
    internal static bool On => Plugin.Xmas != null && Plugin.Xmas.On;

    /// <summary>
    /// Destroyed Unity objects compare equal to null, which is why Apply prunes them before
    /// iterating.
    /// </summary>
    private static readonly HashSet<HazardItem> Live = new HashSet<HazardItem>();
    internal static void Add(HazardItem item)
    {
        if (item.XmasPrefab == null)
            return;
        Live.Add(item);
        Set(item, On);
    }

    internal static void Remove(HazardItem item) => Live.Remove(item);

    internal static void Apply(bool on)
    {
        Live.RemoveWhere(i => i == null);

        foreach (HazardItem item in Live)
            Set(item, on);
        Plugin.Log.LogInfo(on
            ? $"HazardPay: Christmas on: {Live.Count} bats and ammo boxes dressed."
            : "HazardPay: Christmas off: bats and ammo boxes back to normal.");
    }

    private static void Set(HazardItem item, bool on)
    {
        try
        {
            Transform model = item.transform.Find("Model");

            if (model == null)
                return;

            // The overlay is built only when missing, so calling Set with on again just refreshes
            // visibility.
            if (on && item.XmasOverlay == null)
            {
                GameObject src = Assets.Load<GameObject>(item.XmasPrefab);
                if (src == null)
                    return;
                // It is parented without keeping world position, then its local transform is reset
                // so it sits exactly on the model.
                GameObject go = Object.Instantiate(src, model, false);
                go.name = "Xmas";
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;

                foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = item.gameObject.layer;

                foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                    Object.Destroy(col);

                item.XmasOverlay = go;
                item.XmasHidden = new List<Renderer>();
                HashSet<string> hide = item is BatItem ? BatHide : null;

                // Renderers under the new overlay are excluded, since the overlay is itself a
                // child of the model.
                foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
                    if (!r.transform.IsChildOf(go.transform) &&
                        (hide == null || hide.Contains(r.name)))
                        item.XmasHidden.Add(r);
            }
            else if (!on && item.XmasOverlay != null)
            {
                // XmasOverlay is cleared at once, so the Show call below treats the item as plain,
                // turns the hidden renderers back on and drops the list.
                Object.Destroy(item.XmasOverlay);
                item.XmasOverlay = null;
            }

            Show(item);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning(
                $"HazardPay: Christmas look skipped on {item.name}: {e.Message}");
        }
    }

    // The parts of the bat the overlay replaces; other items hide their whole model.
    private static readonly HashSet<string> BatHide = new HashSet<string>
    {
        "Bat_Body", "Bat_Label_Company", "Bat_Label_Spec", "Bat_Label_Stripe"
    };

    // Shows the overlay in place of the hidden parts, or the plain model when
    // undressed; by default nothing shows while the item is pocketed.
    internal static void Show(HazardItem item, bool? shown = null)
    {
        // Example: when shown is null and the item is pocketed, on is false, so both the hidden
        // parts and the overlay are switched off.
        bool on = shown ?? !item.isPocketed;
        bool dressed = item.XmasOverlay != null;

        if (item.XmasHidden != null)
            foreach (Renderer r in item.XmasHidden)
                if (r != null)
                    r.enabled = on && !dressed;

        if (dressed)
            foreach (Renderer r in item.XmasOverlay.GetComponentsInChildren<Renderer>(true))
                r.enabled = on;

        if (!dressed)
            item.XmasHidden = null;
    }
}
