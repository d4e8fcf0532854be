/*
 * Each tick, looks at every player in the round. When a player holds a HazardItem whose animation
 * kind has loaded clips, it builds an AnimatorOverrideController over the body animator's current
 * controller, swapping in the weapon's same-named clips, or reuses one from a cache keyed by kind
 * and base controller. Active remembers, per body animator, the base controller and the override
 * put on it. When the weapon goes, the base is put back only if the override is still on, so a
 * controller set by other code stays. Swap carries parameters and layer states across each change,
 * and Reset also drops the cache.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace HazardPay
{
    // Puts a weapon's own clips over a player's body animator while the weapon is held, and puts the game's
    // controller back when it isn't.
    internal static class Overrides
    {
        /// <summary>
        /// The number of body animators that currently have a recorded override.
        /// </summary>
        internal static int Count => Active.Count;

        internal static void Tick()
        {
            StartOfRound round = StartOfRound.Instance;
            // Outside a round there are no players to check, so any recorded swaps are undone.
            if (round == null || round.allPlayerScripts == null)
            {
                if (Active.Count > 0)
                {
                    Clear();
                }
                return;
            }
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null || player.playerBodyAnimator == null)
                {
                    continue;
                }
                WeaponKind? wanted = Wanted(player);
                Animator anim = player.playerBodyAnimator;
                // A missing entry leaves slot null.
                Active.TryGetValue(anim, out Slot slot);
                if (!wanted.HasValue)
                {
                    if (slot != null)
                    {
                        Leave(anim, slot);
                    }
                }
                else if (slot == null || slot.Kind != wanted.Value || anim.runtimeAnimatorController != slot.Ours)
                {
                    // The override is rebuilt when the weapon kind changed or the animator no
                    // longer runs it. If it is still on, the recorded base goes back first. If
                    // other code replaced it, that controller is kept and becomes the new base,
                    // because Enter reads the animator's current controller as its base.
                    if (slot != null)
                    {
                        RuntimeAnimatorController current = anim.runtimeAnimatorController;
                        RuntimeAnimatorController back = current == slot.Ours ? slot.Base : current;
                        Active.Remove(anim);
                        if (current == slot.Ours)
                        {
                            Swap(anim, back);
                        }
                    }
                    Enter(anim, wanted.Value);
                }
            }

            // bodies that were destroyed leave their keys behind
            Gone.Clear();
            foreach (KeyValuePair<Animator, Slot> entry in Active)
            {
                if (entry.Key == null)
                {
                    Gone.Add(entry.Key);
                }
            }
            foreach (Animator anim in Gone)
            {
                Active.Remove(anim);
            }
        }

        private static WeaponKind? Wanted(PlayerControllerB p)
        {
            // Dead players get no override, and neither do bodies that are not controlled, unless
            // it is the testing player.
            if (p.isPlayerDead || (!p.isPlayerControlled && !p.isTestingPlayer))
            {
                return null;
            }
            HazardItem item = p.currentlyHeldObjectServer as HazardItem;
            // Only a held, unpocketed HazardItem that declares an animation kind qualifies.
            if (item == null || item.isPocketed || !item.isHeld || !item.AnimKind.HasValue)
            {
                return null;
            }
            WeaponKind kind = item.AnimKind.Value;
            // A kind with no loaded clips would match nothing, so it is treated as no weapon.
            if (Assets.ClipsFor(kind).Count <= 0)
            {
                return null;
            }
            return kind;
        }

        private static void Enter(Animator anim, WeaponKind kind)
        {
            RuntimeAnimatorController baseCtl = anim.runtimeAnimatorController;
            if (baseCtl == null)
            {
                return;
            }
            // Build returns null when no weapon clip matches the base, and then the animator is
            // left untouched.
            AnimatorOverrideController ours = Build(kind, baseCtl);
            if (ours == null)
            {
                return;
            }
            // The slot is recorded before the swap, so Leave can later restore Base.
            Active[anim] = new Slot { Base = baseCtl, Ours = ours, Kind = kind };
            Swap(anim, ours);
        }

        private static void Leave(Animator anim, Slot slot)
        {
            Active.Remove(anim);
            // The base is restored only if our override is still on, so a controller set by other
            // code in the meantime is left in place.
            if (anim != null && anim.runtimeAnimatorController == slot.Ours)
            {
                Swap(anim, slot.Base);
            }
        }

        internal static void Clear()
        {
            // The loop runs over a copy, because Leave removes entries from Active. Destroyed
            // animators are skipped and dropped by the Clear below.
            foreach (KeyValuePair<Animator, Slot> entry in new List<KeyValuePair<Animator, Slot>>(Active))
            {
                if (entry.Key != null)
                {
                    Leave(entry.Key, entry.Value);
                }
            }
            Active.Clear();
        }

        internal static void Reset()
        {
            Clear();
            // Forgetting the cached controllers makes the next Enter build fresh ones, for example
            // after the clips change.
            Cache.Clear();
        }

        private static AnimatorOverrideController Build(WeaponKind kind, RuntimeAnimatorController baseCtl)
        {
            // A cached controller that has been destroyed compares equal to null and is rebuilt.
            if (Cache.TryGetValue((kind, baseCtl), out AnimatorOverrideController cached) && cached != null)
            {
                return cached;
            }
            Dictionary<string, AnimationClip> clips = Assets.ClipsFor(kind);
            AnimatorOverrideController ctl = new AnimatorOverrideController(baseCtl)
            {
                name = string.Format("HazardPay.{0}.{1}", kind, baseCtl.name)
            };
            Pairs.Clear();
            // GetOverrides fills the shared Pairs buffer with one entry per clip of the base
            // controller, keyed by the original clip.
            ctl.GetOverrides(Pairs);
            int matched = 0;
            for (int i = 0; i < Pairs.Count; i++)
            {
                AnimationClip original = Pairs[i].Key;
                // Clips are matched by name: a base clip named "Idle" is replaced by clips["Idle"]
                // if the weapon has one. Any other pair keeps its value.
                if (original != null && clips.TryGetValue(original.name, out AnimationClip replacement))
                {
                    Pairs[i] = new KeyValuePair<AnimationClip, AnimationClip>(original, replacement);
                    matched++;
                }
            }
            // A failed build is not cached.
            if (matched == 0)
            {
                Plugin.Log.LogWarning(string.Format("HazardPay: none of the {0} clips match a state in {1}.", kind, baseCtl.name));
                return null;
            }
            ctl.ApplyOverrides(Pairs);
            Cache[(kind, baseCtl)] = ctl;
            // For example, "(3 of 5 clips)" means 3 of the weapon's 5 clips found a base clip to
            // replace.
            Plugin.Log.LogInfo(string.Format("HazardPay: {0} override built on {1} ({2} of {3} clips).", kind, baseCtl.name, matched, clips.Count));
            return ctl;
        }

        // Changing the controller resets the animator, so its parameters and each layer's state and weight are
        // carried across.
        internal static void Swap(Animator anim, RuntimeAnimatorController to)
        {
            // A null target, or a target that is already on, changes nothing.
            if (anim == null || to == null || anim.runtimeAnimatorController == to)
            {
                return;
            }
            Params.Clear();
            Layers.Clear();
            // State is captured and restored only on an enabled animator that already has a
            // controller. Otherwise the controller is just assigned.
            bool live = anim.isActiveAndEnabled && anim.runtimeAnimatorController != null;
            if (live)
            {
                foreach (AnimatorControllerParameter p in anim.parameters)
                {
                    Param saved = new Param { Name = p.name, Type = p.type };
                    // The default case covers Bool and Trigger. A trigger that is set but not yet
                    // consumed reads true through GetBool.
                    switch (p.type)
                    {
                        case AnimatorControllerParameterType.Float:
                            saved.F = anim.GetFloat(p.nameHash);
                            break;
                        case AnimatorControllerParameterType.Int:
                            saved.I = anim.GetInteger(p.nameHash);
                            break;
                        default:
                            saved.B = anim.GetBool(p.nameHash);
                            break;
                    }
                    Params.Add(saved);
                }
                for (int i = 0; i < anim.layerCount; i++)
                {
                    // During a transition the destination state is saved, so the new controller
                    // starts where the blend was heading.
                    AnimatorStateInfo state = anim.IsInTransition(i) ? anim.GetNextAnimatorStateInfo(i) : anim.GetCurrentAnimatorStateInfo(i);
                    Layers.Add(new Layer { Hash = state.fullPathHash, Time = state.normalizedTime, Weight = anim.GetLayerWeight(i) });
                }
            }
            // Assigning the controller resets the animator, so the values saved above have to be
            // written back.
            anim.runtimeAnimatorController = to;
            if (!live)
            {
                return;
            }
            foreach (Param p in Params)
            {
                switch (p.Type)
                {
                    case AnimatorControllerParameterType.Float:
                        anim.SetFloat(p.Name, p.F);
                        break;
                    case AnimatorControllerParameterType.Int:
                        anim.SetInteger(p.Name, p.I);
                        break;
                    case AnimatorControllerParameterType.Bool:
                        anim.SetBool(p.Name, p.B);
                        break;
                    // A trigger is fired again only if it was pending when the controller was
                    // swapped.
                    case AnimatorControllerParameterType.Trigger:
                        if (p.B)
                        {
                            anim.SetTrigger(p.Name);
                        }
                        break;
                }
            }
            // The loop stops at the smaller of the saved and new layer counts.
            for (int i = 0; i < Layers.Count && i < anim.layerCount; i++)
            {
                anim.SetLayerWeight(i, Layers[i].Weight);
                // A hash of 0 means no state was captured, so that layer keeps its default state.
                if (Layers[i].Hash != 0)
                {
                    anim.Play(Layers[i].Hash, i, Layers[i].Time);
                }
            }
        }

        /// <summary>
        /// Maps each body animator to the override put on it and the base to restore.
        /// </summary>
        private static readonly Dictionary<Animator, Slot> Active = new Dictionary<Animator, Slot>();
        private static readonly Dictionary<(WeaponKind, RuntimeAnimatorController), AnimatorOverrideController> Cache = new Dictionary<(WeaponKind, RuntimeAnimatorController), AnimatorOverrideController>();
        /// <summary>
        /// The scratch lists below are shared by all calls and cleared at the start of each use.
        /// </summary>
        private static readonly List<Animator> Gone = new List<Animator>();
        private static readonly List<KeyValuePair<AnimationClip, AnimationClip>> Pairs = new List<KeyValuePair<AnimationClip, AnimationClip>>();
        private static readonly List<Param> Params = new List<Param>();
        private static readonly List<Layer> Layers = new List<Layer>();

        /// <summary>
        /// Base is the controller to put back, Ours is the override that was swapped in, and Kind
        /// is the weapon kind it was built for.
        /// </summary>
        private class Slot
        {
            public RuntimeAnimatorController Base;
            public AnimatorOverrideController Ours;
            public WeaponKind Kind;
        }

        private struct Layer
        {
            public int Hash;
            public float Time;
            public float Weight;
        }

        /// <summary>
        /// Only the value field that matches Type is used. B holds both Bool and Trigger values.
        /// </summary>
        private struct Param
        {
            public string Name;
            public AnimatorControllerParameterType Type;
            public float F;
            public int I;
            public bool B;
        }
    }
}
