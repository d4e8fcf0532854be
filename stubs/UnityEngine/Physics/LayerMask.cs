// Stand-in for UnityEngine's LayerMask: the game's layer names and the int conversions.
namespace UnityEngine;

public struct LayerMask
{
    // Unity's built-in layers plus the game's own. Only the numbers matter to the physics stand-in.
    private static readonly string[] Names =
    {
        "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor",
        "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface",
        "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode", "EnemiesNotRendered",
        "MiscLevelGeometry", "Terrain", "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface", "Vehicle", ""
    };

    private int _mask;

    public int value
    {
        get => _mask;
        set => _mask = value;
    }

    public static implicit operator int(LayerMask mask) => mask._mask;

    public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };

    /// <summary>
    /// Names are looked up in the fixed table above; Unity reads them from the project's layer
    /// settings instead.
    /// </summary>
    public static int NameToLayer(string layerName)
    {
        if (string.IsNullOrEmpty(layerName))
        {
            return -1;
        }
        return System.Array.IndexOf(Names, layerName);
    }

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string name in layerNames)
        {
            int layer = NameToLayer(name);
            if (layer != -1)
            {
                mask |= 1 << layer;
            }
        }
        return mask;
    }
}
