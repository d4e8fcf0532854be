// Stand-in for NewShip's Applier: the hull applied to the ship. Host-driving: Apply(hullName) puts a
// hull GameObject named hullName (e.g. "NewShip_Mule") under the ship, replacing the one before;
// null or "" takes the hull away. Instance is the applied hull's GameObject, null until one is applied.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace NewShip;

public static class Applier
{
    public static GameObject Instance { get; private set; }

    // Kept out of line so a Harmony patch on it takes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Apply(string hullName)
    {
        if (Instance != null) Object.Destroy(Instance);
        Instance = null;
        if (string.IsNullOrEmpty(hullName)) return;
        var hull = new GameObject(hullName);
        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.elevatorTransform != null) hull.transform.SetParent(round.elevatorTransform, false);
        Instance = hull;
    }
}
