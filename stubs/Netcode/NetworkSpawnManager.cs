// Stand-in for Unity Netcode's NetworkSpawnManager: the spawned objects of the session by id.
using System.Collections.Generic;

namespace Unity.Netcode;

public class NetworkSpawnManager
{
    public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();

    internal ulong NextId = 1;

    internal void Add(NetworkObject no)
    {
        SpawnedObjects[no.NetworkObjectId] = no;
    }

    internal void Remove(NetworkObject no)
    {
        if (SpawnedObjects.TryGetValue(no.NetworkObjectId, out NetworkObject held) && ReferenceEquals(held, no))
            SpawnedObjects.Remove(no.NetworkObjectId);
    }
}
