/*
 * Works out what a weapon strikes and delivers its damage. There are four query shapes: a single
 * ray, a bat sphere-sweep, a short-range cone and a piercing beam. Each returns a list of HitInfo
 * records that describe every impact. Each query collects physics hits, drops the attacker's own
 * colliders via Own, and sorts the rest with Classify or ClassifyCollider into world, enemy,
 * player or other hittable. It then passes damage through Apply, which records the impact even
 * when delivery throws. World impacts go through WorldHit, which maps the collider's tag to an
 * index in the round's footstep surfaces. Keys builds prompt text by swapping bracketed
 * placeholders for the current binding names.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace HazardPay;

internal static class Hits
{
    /// <summary>
    /// Layer mask for every RaycastAll, SphereCastAll and OverlapSphere query here; the
    /// line-of-sight checks and Cone's wall ray use the round's collidersAndRoomMaskAndDefault
    /// instead.
    /// </summary>
    internal const int Mask = 1084754249;

    /// <summary>
    /// Classify only treats non-trigger colliders on this layer, CollidersLayer or the default
    /// layer 0 as solid world.
    /// </summary>
    private const int RoomLayer = 8;

    private const int CollidersLayer = 11;

    /// <summary>
    /// Starting HP per enemy type, filled lazily by PrefabHpOf and kept across calls; nothing here
    /// clears it.
    /// </summary>
    private static readonly Dictionary<EnemyType, int> PrefabHp = new Dictionary<EnemyType, int>();

    /// <summary>
    /// None means the hit is ignored and the query moves on to the next collider; World means solid
    /// geometry that stops or blocks a shot.
    /// </summary>
    private enum Target
    {
        None,
        World,
        Enemy,
        Player,
        Other
    }

    /// <summary>
    /// Hits are walked nearest first, and the first one that is not the shooter or gun and
    /// classifies as anything but None ends the loop. A bullet therefore strikes at most one thing,
    /// and a wall in front of an enemy shields it.
    /// </summary>
    internal static List<HitInfo> Bullet(GrabbableObject gun, PlayerControllerB shooter, Vector3 origin, Vector3 dir, float range, int force, int playerDamage)
    {
        List<HitInfo> list = new List<HitInfo>();
        foreach (RaycastHit hit in from h in Physics.RaycastAll(origin, dir, range, Mask, QueryTriggerInteraction.Collide)
            orderby h.distance
            select h)
        {
            if (hit.collider != null && !Own(hit.transform, shooter, gun))
            {
                Target target = Classify(hit, shooter);
                if (target == Target.None)
                {
                    continue;
                }
                if (target == Target.World)
                {
                    list.Add(WorldHit(hit));
                }
                else
                {
                    Apply(hit, target, force, dir, shooter, playerDamage, CauseOfDeath.Gunshots, Vector3.zero, -1, null, list);
                }
                break;
            }
        }
        // With nothing struck, a World marker with Surface -2 sits at full range facing back at
        // the shooter, so the list is never empty; for a range of 50 it lies at origin + dir * 50.
        if (list.Count == 0)
        {
            list.Add(new HitInfo
            {
                Kind = HitInfo.World,
                Point = origin + dir * range,
                Normal = -dir,
                Surface = -2
            });
        }
        return list;
    }

    /// <summary>
    /// Sweeps a sphere from the eye, shifted sideways by BatSideOffset, along fwd. Unlike Bullet it
    /// keeps going after a target, striking every distinct enemy and at most one player. Only the
    /// first world surface is recorded, and only when nothing was added before it. Targets behind
    /// geometry are dropped by the line-of-sight check rather than by the blocked flag.
    /// </summary>
    internal static List<HitInfo> BatSweep(BatItem bat, PlayerControllerB swinger, bool full, Vector3 eye, Vector3 fwd, Vector3 right)
    {
        List<HitInfo> list = new List<HitInfo>();
        int f = Rules.BatForce(full);
        int dmg = Rules.BatPlayerDamage(full);
        // Stunning needs both a full swing and the BatStun setting.
        bool stun = full && Settings.Current.BatStun;
        List<RaycastHit> sorted = (from h in Physics.SphereCastAll(eye + right * Rules.BatSideOffset, Rules.BatRadius, fwd, Rules.BatLength, Mask, QueryTriggerInteraction.Collide)
            orderby h.distance
            select h).ToList();
        HashSet<EnemyAI> enemies = new HashSet<EnemyAI>();
        bool playerTaken = false;
        bool blocked = false;
        StartOfRound round = StartOfRound.Instance;
        foreach (RaycastHit hit in sorted)
        {
            if (hit.collider == null || Own(hit.transform, swinger, bat))
            {
                continue;
            }
            Target target = Classify(hit, swinger);
            if (target == Target.None)
            {
                continue;
            }
            if (target == Target.World)
            {
                if (!blocked && list.Count == 0)
                {
                    list.Add(WorldHit(hit));
                }
                blocked = true;
                continue;
            }
            // Unity returns a zero point for colliders that already overlap the sphere when the
            // sweep starts. Those skip the line check, while every other target needs a clear line
            // from the eye through room and collider geometry.
            if (hit.point != Vector3.zero && Physics.Linecast(eye, hit.point, out var _, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                continue;
            }
            if (target == Target.Enemy)
            {
                EnemyAI enemyAI = hit.transform.GetComponent<EnemyAICollisionDetect>()?.mainScript;
                // An enemy with several colliders is struck once; with the hangar doors closed, an
                // enemy on the other side of the ship boundary from the swinger is skipped.
                if (enemyAI == null || enemyAI.isEnemyDead || enemies.Contains(enemyAI) || (round.hangarDoorsClosed && enemyAI.isInsidePlayerShip != swinger.isInHangarShipRoom))
                {
                    continue;
                }
                enemies.Add(enemyAI);
            }
            else if (target == Target.Player)
            {
                if (playerTaken)
                {
                    continue;
                }
                playerTaken = true;
            }
            // Hit id 1, a shove along fwd for players, and StunIfSmall as the enemy callback only
            // when stun applies.
            Apply(hit, target, f, fwd, swinger, dmg, CauseOfDeath.Bludgeoning, fwd * Rules.BatShove, 1, stun ? e => StunIfSmall(e, swinger) : null, list);
        }
        return list;
    }

    /// <summary>
    /// Records the first room-geometry impact along dir, then gathers every masked collider within
    /// PumpRange. Each one is kept only if its nearest point lies inside the PumpCone angle of dir.
    /// Candidates are processed nearest first, each needs a clear line to its bounds centre,
    /// duplicates are dropped, enemies are capped at PumpMaxTargets, and force falls off with
    /// distance through Rules.PumpForce.
    /// </summary>
    internal static List<HitInfo> Cone(GrabbableObject gun, PlayerControllerB shooter, Vector3 origin, Vector3 dir)
    {
        List<HitInfo> list = new List<HitInfo>();
        StartOfRound round = StartOfRound.Instance;
        if (Physics.Raycast(origin, dir, out var hitInfo, Rules.PumpRange, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        {
            list.Add(WorldHit(hitInfo));
        }
        float minDot = Mathf.Cos(Rules.PumpCone * Mathf.Deg2Rad);
        Collider[] colliders = Physics.OverlapSphere(origin, Rules.PumpRange, Mask, QueryTriggerInteraction.Collide);
        List<(float distance, Collider collider, Target target)> candidates = new List<(float, Collider, Target)>();
        HashSet<EnemyAI> enemies = new HashSet<EnemyAI>();
        HashSet<PlayerControllerB> players = new HashSet<PlayerControllerB>();
        HashSet<Transform> others = new HashSet<Transform>();
        foreach (Collider collider in colliders)
        {
            if (collider == null || Own(collider.transform, shooter, gun))
            {
                continue;
            }
            Vector3 closest = collider.ClosestPoint(origin);
            // ClosestPoint returns the query point itself when the origin is inside the collider,
            // which would give a zero offset, so the bounds centre supplies a usable direction.
            if (closest == origin)
            {
                closest = collider.bounds.center;
            }
            Vector3 offset = closest - origin;
            float distance = offset.magnitude;
            // Cos(PumpCone in radians), about 0.9925, keeps targets within 7 degrees of the aim
            // line. The 0.01 m floor avoids dividing by a near-zero distance.
            if (distance < 0.01f || Vector3.Dot(offset / distance, dir) < minDot)
            {
                continue;
            }
            Target target = ClassifyCollider(collider, shooter);
            if (target != Target.None && target != Target.World)
            {
                candidates.Add((distance, collider, target));
            }
        }
        int enemyCount = 0;
        foreach (var (distance, collider, target) in from x in candidates
            orderby x.distance
            select x)
        {
            Vector3 center = collider.bounds.center;
            // Occlusion is tested to the bounds centre, not to the closest point used for the cone
            // test, so a target can be in the cone yet hidden.
            if (Physics.Linecast(origin, center, out var _, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                continue;
            }
            if (target == Target.Enemy)
            {
                EnemyAI enemyAI = collider.GetComponent<EnemyAICollisionDetect>()?.mainScript;
                // Only enemies count toward PumpMaxTargets; players and other hittables are
                // unlimited, and each set prevents a second hit on the same body or transform.
                if (enemyAI == null || enemyAI.isEnemyDead || !enemies.Add(enemyAI) || enemyCount >= Rules.PumpMaxTargets)
                {
                    continue;
                }
                enemyCount++;
            }
            else if (target == Target.Player)
            {
                if (!players.Add(collider.GetComponent<PlayerControllerB>()))
                {
                    continue;
                }
            }
            else if (!others.Add(collider.transform))
            {
                continue;
            }
            // Force and player damage both use the distance to the nearest point; a force of zero
            // or less hits nothing and adds no record.
            int force = Rules.PumpForce(distance);
            if (force > 0)
            {
                // The normal faces back along the aim, and the push direction runs from the muzzle
                // to the target's centre.
                Apply(collider.transform, center, -dir, target, force, (center - origin).normalized, shooter, Rules.PumpPlayerDamage(distance), CauseOfDeath.Gunshots, Vector3.zero, -1, null, list);
            }
        }
        // Reached only when the wall ray missed and no target took force; the marker then sits at
        // PumpRange.
        if (list.Count == 0)
        {
            list.Add(new HitInfo
            {
                Kind = HitInfo.World,
                Point = origin + dir * Rules.PumpRange,
                Normal = -dir,
                Surface = -2
            });
        }
        return list;
    }

    /// <summary>
    /// Piercing shot along RailRange, nearest first. Each distinct living enemy or player, and each
    /// other hittable, takes RailForce(struck), where struck counts the targets already hit, until
    /// RailMaxTargets stops it. The first world surface no thicker than RailWallThickness is passed
    /// through, and any further surface stops the beam. A final World marker with Surface -2 always
    /// closes the list at the stop point or at full range.
    /// </summary>
    internal static List<HitInfo> Beam(GrabbableObject gun, PlayerControllerB shooter, Vector3 origin, Vector3 dir)
    {
        List<HitInfo> list = new List<HitInfo>();
        StartOfRound round = StartOfRound.Instance;
        IOrderedEnumerable<RaycastHit> hits = from h in Physics.RaycastAll(origin, dir, Rules.RailRange, Mask, QueryTriggerInteraction.Collide)
            orderby h.distance
            select h;
        HashSet<EnemyAI> enemies = new HashSet<EnemyAI>();
        HashSet<PlayerControllerB> players = new HashSet<PlayerControllerB>();
        int struck = 0;
        int walls = 0;
        Vector3 end = origin + dir * Rules.RailRange;
        Collider lastWall = null;
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || Own(hit.transform, shooter, gun))
            {
                continue;
            }
            Target target = Classify(hit, shooter);
            if (target == Target.None)
            {
                continue;
            }
            if (target == Target.World)
            {
                // A wall already passed through is not counted as a second wall.
                if (hit.collider == lastWall)
                {
                    continue;
                }
                // Terrain, anything under the elevator, any second wall, or a wall thicker than
                // the limit ends the beam. With one thin wall, walls becomes 1, so the next wall
                // stops it.
                bool stop = hit.collider is TerrainCollider || (round.elevatorTransform != null && hit.transform.IsChildOf(round.elevatorTransform)) || walls >= 1 || Thickness(hit, dir) > Rules.RailWallThickness;
                list.Add(WorldHit(hit));
                if (stop)
                {
                    end = hit.point;
                    break;
                }
                walls++;
                lastWall = hit.collider;
                continue;
            }
            if (target == Target.Enemy)
            {
                EnemyAI enemyAI = hit.transform.GetComponent<EnemyAICollisionDetect>()?.mainScript;
                if (enemyAI == null || enemyAI.isEnemyDead)
                {
                    continue;
                }
                if (!enemies.Add(enemyAI))
                {
                    continue;
                }
            }
            else if (target == Target.Player && !players.Add(hit.transform.GetComponent<PlayerControllerB>()))
            {
                continue;
            }
            // The first target gets RailForce(0), the second RailForce(1) and so on.
            Apply(hit, target, Rules.RailForce(struck), dir, shooter, Rules.RailPlayerDamage, CauseOfDeath.Blast, Vector3.zero, -1, null, list);
            struck++;
            if (struck >= Rules.RailMaxTargets)
            {
                end = hit.point;
                break;
            }
        }
        // When a wall stops the beam, its WorldHit and this marker share the same point; the
        // marker carries no surface.
        list.Add(new HitInfo
        {
            Kind = HitInfo.World,
            Point = end,
            Normal = -dir,
            Surface = -2
        });
        return list;
    }

    /// <summary>
    /// Starts a ray a little past the allowed thickness beyond the entry point and casts it back
    /// toward the entry against this collider only; the exit face it meets gives the thickness.
    /// With a limit of 0.3, depth is 0.35, and an exit face found 0.15 back means 0.2 thick. If no
    /// face is met, for example because the start is still inside the collider, MaxValue counts the
    /// wall as too thick.
    /// </summary>
    private static float Thickness(RaycastHit h, Vector3 dir)
    {
        float depth = Rules.RailWallThickness + 0.05f;
        Ray ray = new Ray(h.point + dir * depth, -dir);
        if (!h.collider.Raycast(ray, out var hitInfo, depth))
        {
            return float.MaxValue;
        }
        return depth - hitInfo.distance;
    }

    /// <summary>
    /// Collider version of Classify for overlap results, checked in the same order. It has no
    /// trigger or layer test and never returns World, so Cone only gathers targets here.
    /// </summary>
    private static Target ClassifyCollider(Collider c, PlayerControllerB shooter)
    {
        Transform transform = c.transform;
        if (transform.GetComponent<EnemyAICollisionDetect>() != null)
        {
            return Target.Enemy;
        }
        PlayerControllerB player = transform.GetComponent<PlayerControllerB>();
        if (player != null)
        {
            if (player != shooter && !player.isPlayerDead && player.isPlayerControlled)
            {
                return Target.Player;
            }
            return Target.None;
        }
        if (transform.GetComponent<IHittable>() != null)
        {
            return Target.Other;
        }
        return Target.None;
    }

    /// <summary>
    /// Runs as the bat's enemy callback only after Hit returned true. It judges size by the type's
    /// starting HP rather than current HP, so a wounded large enemy still counts as large.
    /// </summary>
    private static void StunIfSmall(EnemyAI e, PlayerControllerB by)
    {
        if (e != null && !e.isEnemyDead && e.enemyType != null && e.enemyType.canBeStunned && Rules.BatStuns(true, PrefabHpOf(e)))
        {
            Net.StunEnemy(e, Rules.BatStunSeconds, by);
        }
    }

    /// <summary>
    /// Returns the HP set on the type's prefab, cached per type. With no type, the live enemyHP is
    /// returned uncached; with no prefab AI, the live enemyHP is used and cached for that type.
    /// </summary>
    internal static int PrefabHpOf(EnemyAI e)
    {
        EnemyType enemyType = e.enemyType;
        if (enemyType == null)
        {
            return e.enemyHP;
        }
        if (PrefabHp.TryGetValue(enemyType, out var value))
        {
            return value;
        }
        EnemyAI prefabAi = enemyType.enemyPrefab != null ? enemyType.enemyPrefab.GetComponentInChildren<EnemyAI>(true) : null;
        value = prefabAi != null ? prefabAi.enemyHP : e.enemyHP;
        PrefabHp[enemyType] = value;
        return value;
    }

    /// <summary>
    /// The enemy, player and IHittable checks come before the trigger test, so trigger hitboxes
    /// still count as targets. Other triggers, and solid colliders on layers other than 8, 11 or 0,
    /// are ignored. Everything else is World and blocks.
    /// </summary>
    private static Target Classify(RaycastHit h, PlayerControllerB shooter)
    {
        if (h.transform.GetComponent<EnemyAICollisionDetect>() != null)
        {
            return Target.Enemy;
        }
        PlayerControllerB player = h.transform.GetComponent<PlayerControllerB>();
        if (player != null)
        {
            if (player != shooter && !player.isPlayerDead && player.isPlayerControlled)
            {
                return Target.Player;
            }
            return Target.None;
        }
        if (h.transform.GetComponent<IHittable>() != null)
        {
            return Target.Other;
        }
        if (h.collider.isTrigger)
        {
            return Target.None;
        }
        int layer = h.collider.gameObject.layer;
        if (layer != RoomLayer && layer != CollidersLayer && layer != 0)
        {
            return Target.None;
        }
        return Target.World;
    }

    /// <summary>
    /// A null transform counts as own so callers skip it; so does anything under the held item or
    /// under the shooter.
    /// </summary>
    private static bool Own(Transform t, PlayerControllerB shooter, GrabbableObject item)
    {
        if (t == null)
        {
            return true;
        }
        if (item != null && t.IsChildOf(item.transform))
        {
            return true;
        }
        if (shooter != null && (t == shooter.transform || t.IsChildOf(shooter.transform)))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Sweep hits that start overlapped report a zero point and zero normal, so the transform's
    /// position and the reversed direction stand in for them.
    /// </summary>
    private static void Apply(RaycastHit h, Target target, int force, Vector3 dir, PlayerControllerB by, int playerDamage, CauseOfDeath cause, Vector3 shove, int hitId, Action<EnemyAI> onEnemy, List<HitInfo> result)
    {
        Apply(h.transform, h.point != Vector3.zero ? h.point : h.transform.position, h.normal != Vector3.zero ? h.normal : -dir, target, force, dir, by, playerDamage, cause, shove, hitId, onEnemy, result);
    }

    /// <summary>
    /// Fills in a HitInfo with Surface -1, then delivers damage by target kind. Any exception is
    /// logged, and the record is still appended, so callers show an impact even when delivery
    /// failed. Player damage is scaled by Rules.PlayerDamage with the FriendlyFire setting before
    /// Net.HurtPlayer.
    /// </summary>
    private static void Apply(Transform tr, Vector3 point, Vector3 normal, Target target, int force, Vector3 dir, PlayerControllerB by, int playerDamage, CauseOfDeath cause, Vector3 shove, int hitId, Action<EnemyAI> onEnemy, List<HitInfo> result)
    {
        HitInfo info = new HitInfo
        {
            Point = point,
            Normal = normal,
            Surface = -1
        };
        try
        {
            switch (target)
            {
            // Covers Other; callers never pass None or World here.
            default:
                info.Kind = HitInfo.Other;
                tr.GetComponent<IHittable>()?.Hit(force, dir, by, true, hitId);
                break;
            case Target.Player:
            {
                PlayerControllerB player = tr.GetComponent<PlayerControllerB>();
                info.Kind = HitInfo.Player;
                Net.HurtPlayer(player, Rules.PlayerDamage(playerDamage, Settings.FriendlyFire), dir, cause, shove);
                break;
            }
            case Target.Enemy:
            {
                info.Kind = HitInfo.Enemy;
                EnemyAICollisionDetect detect = tr.GetComponent<EnemyAICollisionDetect>();
                // The callback runs only when the enemy's Hit reports success.
                if (((IHittable)detect).Hit(force, dir, by, true, hitId) && onEnemy != null)
                {
                    onEnemy(detect.mainScript);
                }
                break;
            }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("HazardPay: hitting " + tr.name + " failed: " + ex.Message);
        }
        result.Add(info);
    }

    /// <summary>
    /// Surface is the index of the first footstep surface whose tag matches the collider's tag, or
    /// -1 if none matches. Callers use -2 for endpoint markers that have no surface.
    /// </summary>
    private static HitInfo WorldHit(RaycastHit h)
    {
        short surface = -1;
        FootstepSurface[] surfaces = StartOfRound.Instance != null ? StartOfRound.Instance.footstepSurfaces : null;
        string tag = h.collider.gameObject.tag;
        if (surfaces != null)
        {
            for (short i = 0; i < surfaces.Length; i++)
            {
                if (surfaces[i] != null && surfaces[i].surfaceTag == tag)
                {
                    surface = i;
                    break;
                }
            }
        }
        return new HitInfo
        {
            Kind = HitInfo.World,
            Point = h.point,
            Normal = h.normal,
            Surface = surface
        };
    }

    /// <summary>
    /// Tilts dir by a random angle in [0, degrees] about a perpendicular axis, then spins that
    /// result about dir by 0–360, scattering shots around the aim line. When dir is almost vertical
    /// the cross product with up nearly vanishes, so Vector3.right serves as the axis.
    /// </summary>
    internal static Vector3 Spread(Vector3 dir, float degrees)
    {
        if (degrees <= 0f)
        {
            return dir;
        }
        Vector3 cross = Vector3.Cross(dir, Vector3.up);
        Vector3 axis = cross.sqrMagnitude > 0.0001f ? cross : Vector3.right;
        Vector3 rotated = Quaternion.AngleAxis(Random.Range(0f, 360f), dir) * (Quaternion.AngleAxis(Random.Range(0f, degrees), axis) * dir);
        return rotated.normalized;
    }
}
internal static class Keys
{
    /// <summary>
    /// Fire is always read from the game's action, which has bindings for both input kinds.
    /// </summary>
    internal const string Fire = "ActivateItem";

    internal const string PadAim = "PingScan";

    internal const string PadReload = "ItemTertiaryUse";

    internal const string PadSafety = "ItemSecondaryUse";

    /// <summary>
    /// Without a '[' the four Replace passes are skipped. With a keyboard in use and no Reload
    /// action available, "[Reload] reload" becomes "[R] reload".
    /// </summary>
    internal static string Fmt(string s)
    {
        if (string.IsNullOrEmpty(s) || s.IndexOf('[') < 0)
        {
            return s;
        }
        return s.Replace("[LMB]", "[" + Label(Fire, "LMB") + "]").Replace("[Aim]", "[" + Own(GunKeys.Aim, PadAim, "Right click") + "]").Replace("[Reload]", "[" + Own(GunKeys.Reload, PadReload, "R") + "]").Replace("[Safety]", "[" + Own(GunKeys.Safety, PadSafety, "Q") + "]");
    }

    /// <summary>
    /// Keyboard and mouse read the mod's own action, while a controller reads the game's named
    /// action; both fall back to the given text.
    /// </summary>
    private static string Own(InputAction own, string padAction, string fallback)
    {
        if (!GunKeys.UsingController)
        {
            return Label(own, fallback);
        }
        return Label(padAction, fallback);
    }

    /// <summary>
    /// Returns the fallback when the global action asset is absent or has no action by that name.
    /// </summary>
    internal static string Label(string actionName, string fallback)
    {
        InputActionAsset actions = InputSystem.actions;
        return Label(actions != null ? actions.FindAction(actionName, false) : null, fallback, actionName);
    }

    /// <summary>
    /// The first non-composite binding belonging to the current device family wins. Mouse buttons
    /// get fixed names, and anything else goes through the Input System's readable-path helper
    /// without the device prefix. Errors are logged at debug level and the fallback is returned.
    /// </summary>
    internal static string Label(InputAction action, string fallback, string what = null)
    {
        try
        {
            if (action == null)
            {
                return fallback;
            }
            bool usingController = GunKeys.UsingController;
            foreach (InputBinding binding in action.bindings)
            {
                if (binding.isComposite || binding.isPartOfComposite)
                {
                    continue;
                }
                string effectivePath = binding.effectivePath;
                if (string.IsNullOrEmpty(effectivePath))
                {
                    continue;
                }
                bool pad = effectivePath.StartsWith("<Gamepad>") || effectivePath.StartsWith("<XInputController>") || effectivePath.StartsWith("<DualShockGamepad>");
                bool keyboardOrMouse = effectivePath.StartsWith("<Keyboard>") || effectivePath.StartsWith("<Mouse>");
                if (usingController ? pad : keyboardOrMouse)
                {
                    switch (effectivePath)
                    {
                    case "<Mouse>/leftButton":
                        return "LMB";
                    case "<Mouse>/rightButton":
                        return "Right click";
                    case "<Mouse>/middleButton":
                        return "Middle click";
                    case "<Mouse>/backButton":
                        return "Mouse 4";
                    case "<Mouse>/forwardButton":
                        return "Mouse 5";
                    }
                    string text = InputControlPath.ToHumanReadableString(effectivePath, InputControlPath.HumanReadableStringOptions.OmitDevice, null);
                    if (string.IsNullOrEmpty(text))
                    {
                        continue;
                    }
                    // Single characters are upper-cased, so "q" shows as "Q"; longer names are
                    // kept as given.
                    return text.Length == 1 ? text.ToUpperInvariant() : text;
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogDebug("HazardPay: no key name for " + (what ?? action?.name) + ": " + ex.Message);
        }
        return fallback;
    }
}
