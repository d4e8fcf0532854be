// Stand-in for Unity Netcode's NetworkBehaviour: a component of a NetworkObject that knows the
// session's state and is told when its object spawns, despawns and synchronizes a joining client.
using System;
using UnityEngine;

namespace Unity.Netcode;

public abstract class NetworkBehaviour : MonoBehaviour
{
    // The nearest NetworkObject on this object or above it, active or not.
    public NetworkObject NetworkObject
    {
        get
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                NetworkObject no = t.GetComponent<NetworkObject>();
                if (no != null) return no;
            }
            return null;
        }
    }

    public NetworkManager NetworkManager => NetworkManager.Singleton;

    public ulong NetworkObjectId => NetworkObject is NetworkObject no && no != null ? no.NetworkObjectId : 0;
    public ulong OwnerClientId => NetworkObject is NetworkObject no && no != null ? no.OwnerClientId : NetworkManager.ServerClientId;

    public bool IsServer => Running && NetworkManager.IsServer;
    public bool IsHost => Running && NetworkManager.IsHost;
    public bool IsClient => Running && NetworkManager.IsClient;
    public bool IsOwner => NetworkObject is NetworkObject no && no != null && no.IsOwner;
    public bool IsSpawned => NetworkObject is NetworkObject no && no != null && no.IsSpawned;

    bool Running => NetworkManager != null && NetworkManager.IsListening;

    public virtual void OnNetworkSpawn() { }

    public virtual void OnNetworkDespawn() { }

    protected virtual void OnSynchronize<T>(ref BufferSerializer<T> serializer) where T : IReaderWriter { }

    public virtual void OnDestroy() { }

    // Netcode logs an exception thrown from these callbacks and goes on with the next behaviour.
    internal void InternalOnNetworkSpawn()
    {
        try { OnNetworkSpawn(); }
        catch (Exception e) { Debug.LogError(e.ToString()); }
    }

    internal void InternalOnNetworkDespawn()
    {
        try { OnNetworkDespawn(); }
        catch (Exception e) { Debug.LogError(e.ToString()); }
    }

    internal void InternalSynchronize<T>(ref BufferSerializer<T> serializer) where T : IReaderWriter
    {
        try { OnSynchronize(ref serializer); }
        catch (Exception e) { Debug.LogError(e.ToString()); }
    }
}
