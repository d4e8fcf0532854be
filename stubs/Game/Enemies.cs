// Stand-in for the game's enemies: EnemyAI (health, hits, stuns and death kept for a reader), EnemyType,
// EnemyAICollisionDetect and the IHittable interface.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool canBeStunned = true;
    public bool canDie = true;
    public float stunTimeMultiplier = 1f;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isInsidePlayerShip;
    public float stunNormalizedTimer;
    public PlayerControllerB stunnedByPlayer;

    // For a reader: every hit taken (force, by whom, hit id) and every stun (seconds, by whom).
    public readonly List<(int Force, PlayerControllerB By, int HitID)> HitsTaken = new List<(int Force, PlayerControllerB By, int HitID)>();
    public readonly List<(float Seconds, PlayerControllerB By)> Stuns = new List<(float Seconds, PlayerControllerB By)>();

    public virtual void Update()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.shipInnerRoomBounds != null)
            isInsidePlayerShip = round.shipInnerRoomBounds.bounds.Contains(transform.position);
        if (stunNormalizedTimer > 0f) stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
        else stunnedByPlayer = null;
    }

    /// <summary>
    /// Records the hit, subtracts force from enemyHP and calls KillEnemy at zero or below. The
    /// game's base HitEnemy does not touch enemyHP and leaves health to each enemy's own override.
    /// </summary>
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        HitsTaken.Add((force, playerWhoHit, hitID));
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0 && (enemyType == null || enemyType.canDie)) KillEnemy();
    }

    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || (enemyType != null && !enemyType.canBeStunned)) return;
        if (!setToStunned)
        {
            stunNormalizedTimer = 0f;
            return;
        }
        stunNormalizedTimer = setToStunTime * (enemyType != null ? enemyType.stunTimeMultiplier : 1f);
        stunnedByPlayer = setStunnedByPlayer;
        Stuns.Add((setToStunTime, setStunnedByPlayer));
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy) Destroy(gameObject);
    }
}

public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;

    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        if (mainScript == null) return false;
        mainScript.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}
