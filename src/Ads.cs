using System.Collections.Generic;
using UnityEngine;

namespace HazardPay;

/// <summary>
/// Aim down sights for the local player: eases the shown gun model between its hip pose and the
/// aimed pose, and records the recoil of the local player's own shots. The view's share of a kick
/// is handed to Recoil.Tick; the hands' share moves the shown model.
/// </summary>
internal static class Ads
{
    // Seconds to raise the gun fully to the eye, or lower it back.
    private const float AimSeconds = 0.15f;
    // How far ahead of the camera the sights sit when aimed.
    private const float SightDistance = 0.35f;

    private sealed class Pose
    {
        public Transform Model;
        public Vector3 HipPosition;
        public Quaternion HipRotation;
        public float Blend, Back, Pitch, Settle = 0.2f;
    }

    private static readonly Dictionary<GunItem, Pose> Poses = new();

    // The view kick not yet handed out, and the share of it still to settle back down.
    private static float _pitch, _yaw, _settle, _settleSeconds = 0.2f;

    internal static void Kick(GunItem gun, bool aimed)
    {
        float strength = Plugin.RecoilStrength.Value;
        var kick = Rules.Recoil(gun.Kind);
        if (strength <= 0f || kick.Climb == 0f) return;
        float view = strength * (aimed ? Rules.RecoilAimed : 1f);
        float hands = strength * (aimed ? Rules.RecoilAimedBack : 1f);
        _pitch += kick.Climb * view;
        _yaw += kick.Side * view * Random.Range(-1f, 1f);
        _settleSeconds = Mathf.Max(0.01f, kick.Settle);
        var pose = Get(gun);
        if (pose == null) return;
        pose.Back += kick.Back * hands;
        pose.Pitch += kick.Pitch * hands;
        pose.Settle = _settleSeconds;
    }

    /// <summary>
    /// The view kick due this frame in degrees (positive pitch kicks up): a new kick at once, then
    /// Rules.RecoilSettle of it eased back down over the kind's settle time.
    /// </summary>
    internal static void TakeLook(float dt, out float pitch, out float yaw)
    {
        float back = _settle * Mathf.Clamp01(dt / _settleSeconds);
        // The last hundredth of a degree goes back at once, so the settling ends.
        if (_settle - back < 0.01f) back = _settle;
        _settle -= back;
        pitch = _pitch - back;
        yaw = _yaw;
        _settle += _pitch * Rules.RecoilSettle;
        _pitch = _yaw = 0f;
    }

    // Drops the view kick not yet handed out, and its settling.
    internal static void DropLook() => _pitch = _yaw = _settle = 0f;

    internal static void Tick(GunItem gun, bool aiming)
    {
        var pose = Get(gun);
        if (pose == null) return;
        float dt = Time.deltaTime;
        pose.Blend = Mathf.MoveTowards(pose.Blend, aiming ? 1f : 0f, dt / AimSeconds);
        float settle = Mathf.Clamp01(dt / pose.Settle);
        pose.Back -= pose.Back * settle;
        pose.Pitch -= pose.Pitch * settle;
        Apply(gun, pose);
    }

    internal static void Drop(GunItem gun)
    {
        if (gun == null || !Poses.TryGetValue(gun, out var pose)) return;
        Poses.Remove(gun);
        if (pose.Model == null) return;
        pose.Model.localPosition = pose.HipPosition;
        pose.Model.localRotation = pose.HipRotation;
    }

    /// <summary>
    /// Where a point of the gun, given in its unmoved (hip) pose, is shown now.
    /// </summary>
    internal static Vector3 Shown(GunItem gun, Vector3 point)
    {
        if (gun == null || !Poses.TryGetValue(gun, out var pose) || pose.Model == null || pose.Model.parent == null)
            return point;
        // A point on the model itself (its muzzle marker) already moves with it.
        if (IsOnModel(pose, point)) return point;
        var parent = pose.Model.parent;
        var hipPosition = parent.TransformPoint(pose.HipPosition);
        var hipRotation = parent.rotation * pose.HipRotation;
        return pose.Model.position + pose.Model.rotation * (Quaternion.Inverse(hipRotation) * (point - hipPosition));
    }

    /// <summary>
    /// After a replacement body has moved the gun to its hand, the shown model takes its pose again.
    /// </summary>
    internal static void AlignReplacementGrip(GunItem gun)
    {
        if (gun != null && Poses.TryGetValue(gun, out var pose)) Apply(gun, pose);
    }

    private static Pose Get(GunItem gun)
    {
        if (gun == null) return null;
        if (Poses.TryGetValue(gun, out var pose) && pose.Model != null) return pose;
        var model = gun.transform.Find("Model");
        if (model == null) return null;
        pose = new Pose { Model = model, HipPosition = model.localPosition, HipRotation = model.localRotation };
        Poses[gun] = pose;
        return pose;
    }

    private static void Apply(GunItem gun, Pose pose)
    {
        var parent = pose.Model.parent;
        var position = pose.HipPosition;
        var rotation = pose.HipRotation;
        var cam = gun.playerHeldBy != null && gun.playerHeldBy.gameplayCamera != null ? gun.playerHeldBy.gameplayCamera.transform : null;
        if (pose.Blend > 0f && cam != null && parent != null)
        {
            // Aimed: the model's barrel along the camera's view, its origin on the centre line.
            var aimedPosition = parent.InverseTransformPoint(cam.position + cam.forward * SightDistance);
            var aimedRotation = Quaternion.Inverse(parent.rotation) * cam.rotation;
            position = Vector3.Lerp(position, aimedPosition, pose.Blend);
            rotation = Quaternion.Slerp(rotation, aimedRotation, pose.Blend);
        }
        // The hands' kick: pushed back along the barrel and tipped up.
        pose.Model.localPosition = position + rotation * (Vector3.back * pose.Back);
        pose.Model.localRotation = rotation * Quaternion.Euler(-pose.Pitch, 0f, 0f);
    }

    private static bool IsOnModel(Pose pose, Vector3 point)
    {
        foreach (var t in pose.Model.GetComponentsInChildren<Transform>(true))
            if ((t.position - point).sqrMagnitude < 1e-8f) return true;
        return false;
    }
}
