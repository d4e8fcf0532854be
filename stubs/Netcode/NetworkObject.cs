// Stand-in for Unity Netcode's NetworkObject: an object's network identity. Spawn on the host gives
// ids from 1 up, fills SpawnManager.SpawnedObjects and calls OnNetworkSpawn on every NetworkBehaviour
// of the object (children too). Host-driving, for a client: SpawnAsClient(id, syncBytes) registers
// the object under the host's id and runs OnSynchronize over the host's bytes, which the host's
// WriteSync() returns.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public sealed class NetworkObject : MonoBehaviour
{
    // Netcode matches prefabs between peers by this; callers set it by reflection under this name.
    private uint GlobalObjectIdHash;

    internal uint GlobalObjectIdHashValue => GlobalObjectIdHash;

    public ulong NetworkObjectId { get; internal set; }
    public ulong OwnerClientId { get; internal set; }

    public NetworkManager NetworkManager => NetworkManager.Singleton;

    // Spawned in the current session: a copy made by Instantiate is not, even though its fields are.
    public bool IsSpawned
    {
        get
        {
            NetworkManager nm = NetworkManager;
            return nm != null && nm.SpawnManager != null
                && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject held)
                && ReferenceEquals(held, this);
        }
    }

    public bool IsOwner => NetworkManager != null && NetworkManager.IsListening && OwnerClientId == NetworkManager.LocalClientId;

    public void Spawn(bool destroyWithScene = false)
    {
        NetworkManager nm = NetworkManager;
        if (nm == null || !nm.IsListening) throw new NotListeningException($"{nameof(NetworkManager)} is not listening, start a server or host before spawning objects");
        if (!nm.IsServer) throw new NotServerException($"Only server can spawn {nameof(NetworkObject)}s");
        if (IsSpawned) throw new SpawnStateException("Object is already spawned");
        Register(nm, nm.SpawnManager.NextId++);
        foreach (NetworkBehaviour b in Behaviours()) b.InternalOnNetworkSpawn();
    }

    public void Despawn(bool destroy = true)
    {
        NetworkManager nm = NetworkManager;
        if (nm == null || !nm.IsServer) throw new NotServerException($"Only server can despawn {nameof(NetworkObject)}s");
        if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
        DespawnLocal(destroy);
    }

    // Host-driving, on a client: the host spawned this object under id; syncBytes are what the host's
    // WriteSync() returned for it (null skips OnSynchronize).
    public void SpawnAsClient(ulong id, byte[] syncBytes = null)
    {
        NetworkManager nm = NetworkManager;
        if (nm == null || !nm.IsListening) throw new NotListeningException($"{nameof(NetworkManager)} is not listening, start a client first");
        if (IsSpawned) throw new SpawnStateException("Object is already spawned");
        Register(nm, id);
        List<NetworkBehaviour> behaviours = Behaviours();
        if (syncBytes != null)
        {
            var reader = new FastBufferReader(syncBytes, Allocator.Temp);
            var serializer = new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(reader));
            foreach (NetworkBehaviour b in behaviours) b.InternalSynchronize(ref serializer);
        }
        foreach (NetworkBehaviour b in behaviours) b.InternalOnNetworkSpawn();
    }

    // Host-driving: the bytes each NetworkBehaviour's OnSynchronize writes for a joining client, in order.
    public byte[] WriteSync()
    {
        using var writer = new FastBufferWriter(64, Allocator.Temp, int.MaxValue);
        var serializer = new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(writer));
        foreach (NetworkBehaviour b in Behaviours()) b.InternalSynchronize(ref serializer);
        return writer.ToArray();
    }

    void Register(NetworkManager nm, ulong id)
    {
        NetworkObjectId = id;
        if (nm.SpawnManager.NextId <= id) nm.SpawnManager.NextId = id + 1;
        nm.SpawnManager.Add(this);
    }

    internal void DespawnLocal(bool destroy)
    {
        NetworkManager nm = NetworkManager;
        if (nm != null && nm.SpawnManager != null) nm.SpawnManager.Remove(this);
        foreach (NetworkBehaviour b in Behaviours()) b.InternalOnNetworkDespawn();
        if (destroy) Destroy(gameObject);
    }

    List<NetworkBehaviour> Behaviours() => new List<NetworkBehaviour>(GetComponentsInChildren<NetworkBehaviour>(true));

    // A spawned object destroyed outright leaves the session, as in Netcode.
    void OnDestroy()
    {
        if (IsSpawned) DespawnLocal(false);
    }
}
