/*
 * Wraps the Animator on a weapon model. Find locates it, and the constructor records which
 * parameter names its controller has. Trigger, Bool and Float only write parameters on that list,
 * and only while the animator is active. Bool and Float remember the last value written and skip
 * repeats, and Forget clears that memory so the next write goes through. The static BothHands
 * eases the player body's two-handed layer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HazardPay
{
    // A weapon model's own animator, written only with the parameters it has and only when a value changes.
    internal sealed class WeaponAnim
    {
        /// <summary>
        /// Parameter names a weapon controller may have. Any name the controller lacks is ignored
        /// by Ready.
        /// </summary>
        internal const string Fire = "Fire";
        internal const string Empty = "Empty";
        internal const string Safety = "Safety";
        internal const string Reload = "Reload";
        internal const string ReloadEmpty = "ReloadEmpty";
        internal const string Reloading = "Reloading";
        internal const string Aim = "Aim";
        internal const string Pump = "Pump";
        internal const string ShellIn = "ShellIn";
        internal const string Bolt = "Bolt";
        internal const string RoundIn = "RoundIn";
        internal const string ClipIn = "ClipIn";
        internal const string Charge = "Charge";
        internal const string Charging = "Charging";
        internal const string Overheat = "Overheat";

        private readonly Animator _anim;
        /// <summary>
        /// This list is filled once, in the constructor, from the controller present then.
        /// </summary>
        private readonly HashSet<string> _has = new HashSet<string>();
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        private WeaponAnim(Animator anim)
        {
            _anim = anim;
            foreach (AnimatorControllerParameter p in anim.parameters)
            {
                _has.Add(p.name);
            }
        }

        internal static WeaponAnim Find(Transform item)
        {
            if (item == null)
            {
                return null;
            }
            // Searches under a child named "Model" if there is one, otherwise the whole item, and
            // includes inactive children.
            Transform model = item.Find("Model");
            Animator anim = (model != null ? model : item).GetComponentInChildren<Animator>(true);
            if (anim == null || anim.runtimeAnimatorController == null)
            {
                return null;
            }
            // AlwaysAnimate keeps the animator running even when the model is not rendered.
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            return new WeaponAnim(anim);
        }

        private bool Ready(string name)
        {
            // A write skipped while the animator is inactive is not remembered, so it goes through
            // again later.
            return _anim != null && _anim.isActiveAndEnabled && _has.Contains(name);
        }

        internal void Trigger(string name)
        {
            if (Ready(name))
            {
                // Triggers are not remembered, so every call fires.
                _anim.SetTrigger(name);
            }
        }

        internal void Bool(string name, bool value)
        {
            // The first write of a name always goes through, and later ones only when the value
            // changes.
            if (!Ready(name) || (_bools.TryGetValue(name, out bool last) && last == value))
            {
                return;
            }
            _bools[name] = value;
            _anim.SetBool(name, value);
        }

        internal void Float(string name, float value)
        {
            // A change smaller than 0.001 counts as no change.
            if (!Ready(name) || (_floats.TryGetValue(name, out float last) && Mathf.Abs(last - value) < 0.001f))
            {
                return;
            }
            _floats[name] = value;
            _anim.SetFloat(name, value);
        }

        /// <summary>
        /// Call this when the animator may have been reset, because the remembered values no longer
        /// match it.
        /// </summary>
        internal void Forget()
        {
            _bools.Clear();
            _floats.Clear();
        }

        // Eases the body's two-handed layer toward wanted and never lowers it below what the game set; returns the eased weight.
        internal static float BothHands(Animator body, bool want, float eased, float dt)
        {
            // The step is 25 times dt, capped at 1. At 60 fps that is about 0.42, so easing from 0
            // toward 1 gives about 0.42, then 0.66, and so on. At 25 fps or slower the step is 1,
            // and the weight jumps straight to the target.
            eased = Mathf.Lerp(eased, want ? 1f : 0f, 25f * dt);
            // Below 0.001 it returns 0, so callers can drop their stored weight.
            if (eased < 0.001f)
            {
                return 0f;
            }
            int layer = body != null ? body.GetLayerIndex("HoldingItemsBothHands") : -1;
            // The layer is only ever raised, so a higher weight set by the game is kept. A null
            // body or a missing layer still returns the eased value.
            if (layer >= 0 && body.GetLayerWeight(layer) < eased)
            {
                body.SetLayerWeight(layer, eased);
            }
            return eased;
        }
    }
}
