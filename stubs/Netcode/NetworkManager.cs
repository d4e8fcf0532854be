// Stand-in for Unity Netcode's NetworkManager: one process is one peer, as host or as client.
// Host-driving: StartHost, StartClient, Shutdown, and ConnectRemoteClient(id) to add a remote client
// on the host. LocalClientId can be set (a client defaults to 1).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkManager : MonoBehaviour
{
    public const ulong ServerClientId = 0;

    public static NetworkManager Singleton { get; private set; }

    public NetworkConfig NetworkConfig = new NetworkConfig();

    readonly List<ulong> m_ConnectedClientsIds = new List<ulong>();

    public bool IsServer { get; private set; }
    public bool IsHost { get; private set; }
    public bool IsClient { get; private set; }
    public bool IsListening { get; private set; }
    public bool IsConnectedClient { get; private set; }
    public ulong LocalClientId { get; set; }

    public IReadOnlyList<ulong> ConnectedClientsIds => m_ConnectedClientsIds;

    public CustomMessagingManager CustomMessagingManager { get; private set; }
    public NetworkSpawnManager SpawnManager { get; private set; }

    void Awake()
    {
        if (Singleton == null) Singleton = this;
    }

    void OnEnable()
    {
        if (Singleton == null) Singleton = this;
    }

    void OnDestroy()
    {
        if (IsListening) ShutdownInternal();
        if (ReferenceEquals(Singleton, this)) Singleton = null;
    }

    // As Netcode: every prefab is registered before the session starts, and must carry a NetworkObject.
    public void AddNetworkPrefab(GameObject prefab)
    {
        if (IsListening && NetworkConfig.ForceSamePrefabs)
            throw new Exception($"All prefabs must be registered before starting {nameof(NetworkManager)} when {nameof(NetworkConfig.ForceSamePrefabs)} is enabled.");
        if (prefab == null || prefab.GetComponent<NetworkObject>() == null)
            throw new Exception($"All {nameof(NetworkPrefab)}s must contain a {nameof(NetworkObject)} component.");
        NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
    }

    public bool StartHost()
    {
        if (!CanStart()) return false;
        IsServer = IsHost = IsClient = true;
        LocalClientId = ServerClientId;
        Begin();
        return true;
    }

    public bool StartClient()
    {
        if (!CanStart()) return false;
        IsServer = IsHost = false;
        IsClient = true;
        if (LocalClientId == ServerClientId) LocalClientId = 1;
        Begin();
        return true;
    }

    public void Shutdown(bool discardMessageQueue = false)
    {
        if (IsListening) ShutdownInternal();
    }

    // Host-driving: a remote client joins the hosted session under this id.
    public void ConnectRemoteClient(ulong clientId)
    {
        if (!IsListening || !IsServer) throw new NotServerException("Only a listening host can take remote clients.");
        if (!m_ConnectedClientsIds.Contains(clientId)) m_ConnectedClientsIds.Add(clientId);
    }

    bool CanStart()
    {
        if (!IsListening) return true;
        Debug.LogWarning("[Netcode] Cannot start while an instance is already running");
        return false;
    }

    void Begin()
    {
        Singleton = this;
        IsListening = true;
        IsConnectedClient = true;
        m_ConnectedClientsIds.Clear();
        m_ConnectedClientsIds.Add(LocalClientId);
        CustomMessagingManager.Outbox.Clear();
        CustomMessagingManager = new CustomMessagingManager(this);
        SpawnManager = new NetworkSpawnManager();
    }

    // Spawned objects are despawned and destroyed, as Netcode does with dynamically spawned objects.
    void ShutdownInternal()
    {
        foreach (NetworkObject no in SpawnManager.SpawnedObjects.Values.ToList())
        {
            if (no != null) no.DespawnLocal(true);
        }
        IsServer = IsHost = IsClient = false;
        IsListening = false;
        IsConnectedClient = false;
        m_ConnectedClientsIds.Clear();
        CustomMessagingManager = null;
        SpawnManager = null;
    }
}
