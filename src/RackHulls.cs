/*
 * Places the gun rack to suit whichever hull another ship plugin has applied, and tells that
 * hull's wall parts apart from the rest of the ship. Register runs only when that plugin is
 * loaded. It binds the plugin's static Instance getter as a delegate and hooks its Apply method
 * with a postfix. The delegate is the only shared state, and Enabled reports whether it was bound.
 * Default and IsWall ask the delegate for the current hull on every call, so they follow hull
 * changes without caching, and AfterApply pushes the spot from Default onto the rack mounts after
 * each apply.
 */
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace HazardPay
{
    // Rack placement for NewShip hulls. Unknown hulls keep the vanilla spot.
    internal static class RackHulls
    {
        internal const string Guid = "daniel.lethalcompany.newship";

        private static Func<GameObject> _instance;

        internal static bool Enabled { get { return _instance != null; } }

        internal static void Register(Harmony harmony)
        {
            // With the plugin absent nothing is patched and _instance stays null, so Default gives
            // the vanilla spot and IsWall returns false.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out BepInEx.PluginInfo info))
            {
                return;
            }
            Type applier = info.Instance.GetType().Assembly.GetType("NewShip.Applier");
            MethodInfo instance = applier == null ? null : AccessTools.PropertyGetter(applier, "Instance");
            MethodInfo apply = applier == null ? null : AccessTools.Method(applier, "Apply");
            if (instance == null || apply == null)
            {
                Plugin.Log.LogWarning("Luke's Weapons: could not read NewShip's applied hull; using vanilla rack placement.");
                return;
            }
            // Binding with no target requires Instance to be a static getter returning GameObject;
            // this assignment is what makes Enabled true.
            _instance = (Func<GameObject>)instance.CreateDelegate(typeof(Func<GameObject>));
            harmony.Patch(apply, postfix: new HarmonyMethod(typeof(RackHulls), "AfterApply"));
        }

        // The measured spot for this hull, or the vanilla offset for every other one.
        internal static bool Default(out Vector3 position, out float yaw)
        {
            GameObject hull = _instance == null ? null : _instance();
            yaw = 270f;
            // A null hull falls to the default branch like an unknown name, so a missing delegate
            // and no applied hull both give the vanilla offset and false. Listed hulls keep yaw
            // 270 unless their case sets 180.
            switch (hull != null ? hull.name : null)
            {
                case "NewShip_Haulback": position = new Vector3(-4.835f, 0.015f, -7.47f); break;
                case "NewShip_Lantern": position = new Vector3(7.055f, 3.912f, -6.67f); break;
                case "NewShip_Mule": position = new Vector3(6.895f, 0.015f, -8.8f); break;
                case "NewShip_BattleBus": position = new Vector3(-2.7f, 0.82f, -3.214f); yaw = 180f; break;
                case "NewShip_Mothership": position = new Vector3(-6.65f, 1.1f, -3.485f); yaw = 180f; break;
                default:
                    position = GunRack.DefaultOffset;
                    yaw = GunRack.DefaultRotation.y;
                    return false;
            }
            return true;
        }

        // True for a piece of wall. On most hulls that is anything under the applied hull;
        // on the Mothership it is a named part of the ship, found by walking up from the part.
        internal static bool IsWall(Transform part, Transform ship)
        {
            GameObject hull = _instance == null ? null : _instance();
            if (hull == null)
            {
                return false;
            }
            if (hull.name != "NewShip_Mothership")
            {
                return part.IsChildOf(hull.transform);
            }
            // Climbs until part is a direct child of ship; a part outside ship climbs past the
            // root to null and counts as no wall.
            while (part != null && part.parent != ship)
            {
                part = part.parent;
            }
            return part != null && (part.name == "ShipInside" || part.name == "WallInsulator" || part.name == "WallInsulator2");
        }

        // Moves every rack to the applied hull's spot, unless the player has moved it already.
        private static void AfterApply()
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null)
            {
                return;
            }
            Default(out Vector3 position, out float yaw);
            foreach (GunRackMount mount in UnityEngine.Object.FindObjectsOfType<GunRackMount>())
            {
                AutoParentToShip parent = mount.parentObject;
                // An id outside the unlockables list would throw on the index below, so such
                // mounts are skipped.
                if (parent == null || mount.unlockableID < 0 || mount.unlockableID >= start.unlockablesList.unlockables.Count)
                {
                    continue;
                }
                // The starting spot is rewritten even for racks the player moved, so it holds the
                // hull's spot for later; only racks never moved are shifted now.
                parent.startingPosition = position;
                parent.startingRotation = new Vector3(0.0f, yaw, 0.0f);
                if (!start.unlockablesList.unlockables[mount.unlockableID].hasBeenMoved)
                {
                    parent.positionOffset = parent.startingPosition;
                    parent.rotationOffset = parent.startingRotation;
                    parent.MoveToOffset();
                }
                mount.CheckAfterRefit = true;
            }
        }
    }
}
