/*
 * Zooms the local player's view when aiming, using Harmony patches on PlayerControllerB.Update,
 * PlayerLookInput and HUDManager's ping scan. A weapon calls Want every frame it aims. While
 * Active, the Update patches ease the camera toward the requested field of view and scale walk
 * speed, and the look patch scales sensitivity. Finalizers restore speed and sensitivity even if
 * the patched method throws. The Update finalizer also shows the scope overlay while hiding arms
 * and the held item, feeds the rail meter, and toggles an optional crosshair. The UI objects are
 * built lazily, survive scene loads and are switched on and off rather than recreated.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using GameNetcodeStuff;

namespace HazardPay;

[HarmonyPatch]
internal static class Scope
{
    /// <summary>
    /// Frame of the last Want call; -1 means aiming was never requested.
    /// </summary>
    private static int _frame = -1;
    private static float _fov = 66f, _sens = 1f, _walk = 1f;
    private static bool _overlay;
    private static float _before;
    /// <summary>
    /// -1 means there is no saved speed to restore.
    /// </summary>
    private static float _speedBefore = -1f;
    private static GameObject _canvas, _cross;
    private static float _overlayAspect;
    private static readonly List<Renderer> _hidden = new();

    /// <summary>
    /// Allows one frame of slack, so a Want made after the player's Update still counts when that
    /// Update runs next frame.
    /// </summary>
    internal static bool Active => _frame >= Time.frameCount - 1;

    /// <summary>
    /// Has to be repeated every frame; aiming lapses once a frame passes without a call.
    /// </summary>
    internal static void Want(float fov, float sensitivity, float walk = 1f, bool overlay = false)
    {
        _frame = Time.frameCount;
        _fov = fov;
        _sens = sensitivity;
        _walk = walk;
        _overlay = overlay;
    }

    private static bool Local(PlayerControllerB p) =>
        p != null && GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController;

    // The engine sets the camera's field of view from targetFOV during Update, so the zoom is
    // applied afterwards, eased from the value the frame started with.
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyPostfix]
    private static void UpdatePost(PlayerControllerB __instance)
    {
        if (!Local(__instance) || !Active || __instance.gameplayCamera == null || __instance.inTerminalMenu) return;
        // Keeps the engine's own FOV target on the zoom, so its easing does not pull the camera
        // back out.
        __instance.targetFOV = _fov;
        // Eases from the value captured before Update. At 60 fps the step is 0.2, so going from 66
        // toward 20 gives 56.8 on the first frame.
        __instance.gameplayCamera.fieldOfView =
            Mathf.Lerp(_before, _fov, 12f * Time.deltaTime);
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyPrefix]
    private static void UpdatePre(PlayerControllerB __instance)
    {
        if (!Local(__instance)) return;
        // Captured before Update changes the field of view, so the postfix eases from where the
        // frame began.
        if (__instance.gameplayCamera != null) _before = __instance.gameplayCamera.fieldOfView;
        if (Active && _walk < 1f)
        {
            // The speed is saved so the finalizer can undo the scaling; otherwise the multiplier
            // would compound every frame.
            _speedBefore = __instance.movementSpeed;
            __instance.movementSpeed *= _walk;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyFinalizer]
    private static void UpdateFinal(PlayerControllerB __instance)
    {
        // A finalizer runs even when Update throws, so the speed is always restored once and the
        // sentinel is reset.
        if (_speedBefore >= 0f && Local(__instance))
        {
            __instance.movementSpeed = _speedBefore;
            _speedBefore = -1f;
        }
        if (!Local(__instance)) return;
        bool aimed = Active && _overlay && !__instance.isPlayerDead;
        ShowOverlay(aimed);
        HideHeld(__instance, aimed);
        var held = __instance.currentlyHeldObjectServer as HazardItem;
        // The rail meter only gets a railgun that is held, out of the pocket, and not used while
        // dead or in the terminal.
        var rail = !__instance.isPlayerDead && !__instance.inTerminalMenu
            ? held as RailgunItem : null;
        RailMeter.Tick(rail != null && !rail.isPocketed ? rail : null);
        ShowCrosshair(Plugin.Crosshair.Value && !aimed && held != null && held is not AmmoBox
            && !held.isPocketed && !__instance.isPlayerDead && !__instance.inTerminalMenu
            && !__instance.isTypingChat && !__instance.quickMenuManager.isMenuOpen);
    }

    // The held weapon and arms are switched off while aiming so only the overlay shows.
    private static void HideHeld(PlayerControllerB p, bool on)
    {
        if (!on)
        {
            foreach (var r in _hidden) if (r != null) r.forceRenderingOff = false;
            _hidden.Clear();
            return;
        }
        // Renderers are gathered once per aim, so an item swapped in during aiming is not hidden
        // until aiming ends and starts again.
        if (_hidden.Count > 0) return;
        if (p.thisPlayerModelArms != null) _hidden.Add(p.thisPlayerModelArms);
        if (p.currentlyHeldObjectServer != null)
            _hidden.AddRange(p.currentlyHeldObjectServer.GetComponentsInChildren<Renderer>());
        foreach (var r in _hidden) r.forceRenderingOff = true;
    }

    private static void ShowCrosshair(bool on)
    {
        if (!on)
        {
            if (_cross != null && _cross.activeSelf) _cross.SetActive(false);
            return;
        }
        if (_cross == null) _cross = BuildCrosshair();
        if (!_cross.activeSelf) _cross.SetActive(true);
    }

    // One small glyph (open central gap, short ticks, soft shadow) baked into a 33x33 texture;
    // it sits below the overlay's canvas order and is hidden while aiming.
    private static GameObject BuildCrosshair()
    {
        const int Px = 33;
        const float Mid = 16f, Arm = 0.6f, GapIn = 6f, GapOut = 12f, Dot = 1.6f;
        // A pixel is ink if it lies within 1.6 px of the centre (the dot), or on a 1.2 px wide
        // horizontal or vertical arm between radius 6 and 12.
        bool Ink(int x, int y)
        {
            float dx = x - Mid, dy = y - Mid, d = Mathf.Sqrt(dx * dx + dy * dy);
            if (d <= Dot) return true;
            return (Mathf.Abs(dx) <= Arm || Mathf.Abs(dy) <= Arm) && d >= GapIn && d <= GapOut;
        }
        var go = new GameObject("HazardPay.Crosshair");
        Object.DontDestroyOnLoad(go);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 49;
        var tex = new Texture2D(Px, Px, TextureFormat.RGBA32, false) { name = "HazardPay.Crosshair", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[Px * Px];
        for (int y = 0; y < Px; y++)
            for (int x = 0; x < Px; x++)
            {
                // A non-ink pixel next to any ink pixel among its eight neighbours becomes the
                // dark shadow.
                bool ink = Ink(x, y), shade = false;
                if (!ink)
                    for (int dy = -1; dy <= 1 && !shade; dy++)
                        for (int dx = -1; dx <= 1 && !shade; dx++)
                            if (x + dx >= 0 && x + dx < Px && y + dy >= 0 && y + dy < Px && Ink(x + dx, y + dy)) shade = true;
                pixels[y * Px + x] = ink ? new Color32(255, 255, 255, 230)
                    : shade ? new Color32(0, 0, 0, 150) : new Color32(0, 0, 0, 0);
            }
        tex.SetPixels32(pixels);
        tex.Apply();
        var raw = new GameObject("Reticle").AddComponent<RawImage>();
        raw.transform.SetParent(go.transform, false);
        raw.texture = tex;
        raw.raycastTarget = false;
        var rt = raw.rectTransform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        // 33px at 1080, never below that.
        rt.sizeDelta = new Vector2(33f, 33f) * Mathf.Max(1f, Screen.height / 1080f);
        // Starts inactive; ShowCrosshair switches it on.
        go.SetActive(false);
        return go;
    }

    // The scope overlay is rebuilt whenever the screen's aspect ratio changes.
    private static void ShowOverlay(bool on)
    {
        if (!on)
        {
            if (_canvas != null && _canvas.activeSelf) _canvas.SetActive(false);
            return;
        }
        // Falls back to 16:9 when the screen height reads 0, which avoids dividing by zero.
        float aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 16f / 9f;
        if (_canvas != null && Mathf.Abs(aspect - _overlayAspect) > 0.01f)
        {
            // The generated texture is destroyed separately, because destroying the GameObject
            // does not free a texture made at runtime.
            Object.Destroy(_canvas.GetComponentInChildren<RawImage>(true).texture);
            Object.Destroy(_canvas);
            _canvas = null;
        }
        if (_canvas == null)
        {
            _canvas = BuildOverlay(aspect);
            _overlayAspect = aspect;
        }
        if (!_canvas.activeSelf) _canvas.SetActive(true);
    }

    // A dark vignette with a soft round edge and thin crosshair lines, stretched over the screen.
    private static GameObject BuildOverlay(float aspect)
    {
        var go = new GameObject("HazardPay.ScopeOverlay");
        Object.DontDestroyOnLoad(go);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 50;
        // The height is fixed at 540 and the width follows the aspect, clamped to 270..2160. A
        // 16:9 screen gives 960.
        int height = 540;
        int width = Mathf.Clamp(Mathf.RoundToInt(height * aspect), 270, 2160);
        var tex = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "HazardPay.Scope", wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[width * height];
        float cx = width / 2f, cy = height / 2f, radius = height * 0.46f;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Distance from the centre as a fraction of the circle radius (0.46 of the
                // height).
                float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / radius;
                // Alpha is 0 inside 0.9 of the radius and ramps smoothly to fully dark at the rim
                // and beyond.
                float edge = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.9f, 1f, d));
                // Crosshair lines run along the centre column and row, inside the clear area, with
                // a tiny gap at the middle.
                bool line = (x == (int)cx || y == (int)cy) && d < 0.9f && d > 0.02f;
                pixels[y * width + x] = new Color32(0, 0, 0, line ? (byte)200 : (byte)(edge * 255f));
            }
        tex.SetPixels32(pixels);
        tex.Apply();
        var view = new GameObject("View").AddComponent<RawImage>();
        view.transform.SetParent(go.transform, false);
        view.texture = tex;
        view.raycastTarget = false;
        var rt = view.rectTransform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        go.SetActive(false);
        return go;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "PlayerLookInput")]
    [HarmonyPrefix]
    private static void LookPre(PlayerControllerB __instance)
    {
        if (!Local(__instance) || !Active || IngamePlayerSettings.Instance == null) return;
        var s = IngamePlayerSettings.Instance.settings;
        _savedSens = s.lookSensitivity;
        // The setting is an integer, so the scaled value is rounded and kept at least 1: 8 times
        // 0.35 gives 3.
        s.lookSensitivity = Mathf.Max(1, Mathf.RoundToInt(s.lookSensitivity * _sens));
    }

    [HarmonyPatch(typeof(PlayerControllerB), "PlayerLookInput")]
    [HarmonyFinalizer]
    private static void LookPost()
    {
        // The int.MinValue sentinel means nothing was changed this call. A finalizer still
        // restores the setting if the look input throws.
        if (_savedSens == int.MinValue || IngamePlayerSettings.Instance == null) return;
        IngamePlayerSettings.Instance.settings.lookSensitivity = _savedSens;
        _savedSens = int.MinValue;
    }

    private static int _savedSens = int.MinValue;

    [HarmonyPatch(typeof(HUDManager), "PingScan_performed")]
    [HarmonyPrefix]
    private static bool PingScanPre(InputAction.CallbackContext context)
    {
        // Returning true lets the original scan run and false skips it; with no gun held the scan
        // is never touched.
        if (GunKeys.HeldGun() == null) return true;
        // While a gun is held, a gamepad ping scan is swallowed, and a keyboard one
        // only when it comes from a gun key.
        if (context.control?.device is Gamepad) return false;
        return !GunKeys.IsGunKey(context);
    }
}
