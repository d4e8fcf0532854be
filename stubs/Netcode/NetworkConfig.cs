// Stand-in for Unity Netcode's NetworkConfig, NetworkPrefabs and NetworkPrefab: the registered
// network prefabs, each known by its NetworkObject's GlobalObjectIdHash.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkConfig
{
    public NetworkPrefabs Prefabs = new NetworkPrefabs();
    public bool ForceSamePrefabs = true;
}

public class NetworkPrefab
{
    public GameObject Prefab;

    internal uint SourceHash => Prefab != null && Prefab.GetComponent<NetworkObject>() is NetworkObject no && no != null
        ? no.GlobalObjectIdHashValue
        : 0;
}

public class NetworkPrefabs
{
    readonly List<NetworkPrefab> m_Prefabs = new List<NetworkPrefab>();

    public IReadOnlyList<NetworkPrefab> Prefabs => m_Prefabs;

    // Refuses a prefab without a NetworkObject or whose hash is already registered, logging an
    // error as Netcode does, and returns whether it was added.
    public bool Add(NetworkPrefab networkPrefab)
    {
        if (networkPrefab == null || networkPrefab.Prefab == null)
        {
            Debug.LogError("[Netcode] NetworkPrefab cannot be null.");
            return false;
        }
        NetworkObject no = networkPrefab.Prefab.GetComponent<NetworkObject>();
        if (no == null)
        {
            Debug.LogError($"[Netcode] {nameof(NetworkPrefab)} (\"{networkPrefab.Prefab.name}\") is missing a {nameof(NetworkObject)} component (entry will be ignored).");
            return false;
        }
        uint hash = no.GlobalObjectIdHashValue;
        foreach (NetworkPrefab p in m_Prefabs)
        {
            if (p.SourceHash == hash)
            {
                Debug.LogError($"[Netcode] {nameof(NetworkPrefab)} (\"{networkPrefab.Prefab.name}\") has a duplicate GlobalObjectIdHash source entry value of: {hash}!");
                return false;
            }
        }
        m_Prefabs.Add(networkPrefab);
        return true;
    }
}
