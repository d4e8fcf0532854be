// Stand-in for Unity Netcode's CustomMessagingManager: named messages. One process is one peer, so a
// message to another peer is kept in Outbox as the exact bytes written, and the host-driving Deliver
// hands bytes to this peer's handler as if a sender had sent them. A message to oneself is not
// delivered, as Netcode does not loop named messages back.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public sealed class SentNamedMessage
{
    public string Name;
    public ulong To;
    public byte[] Bytes;
    public NetworkDelivery Delivery;

    public override string ToString() => $"{Name} -> {To} ({Bytes.Length} bytes)";
}

public class CustomMessagingManager
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    // Every named message sent to another peer, across sessions, oldest first. Cleared when a session starts.
    public static readonly List<SentNamedMessage> Outbox = new List<SentNamedMessage>();

    readonly NetworkManager m_NetworkManager;
    readonly Dictionary<string, HandleNamedMessageDelegate> m_Handlers = new Dictionary<string, HandleNamedMessageDelegate>();

    // For a reader: the names that have a handler on this manager now.
    public IReadOnlyCollection<string> HandlerNames => m_Handlers.Keys;

    internal CustomMessagingManager(NetworkManager networkManager)
    {
        m_NetworkManager = networkManager;
    }

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
    {
        m_Handlers[name] = callback;
    }

    public void UnregisterNamedMessageHandler(string name)
    {
        m_Handlers.Remove(name);
    }

    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        Record(messageName, clientId, messageStream.ToArray(), networkDelivery);
    }

    public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        if (clientIds == null) throw new ArgumentNullException(nameof(clientIds));
        byte[] bytes = messageStream.ToArray();
        foreach (ulong id in clientIds) Record(messageName, id, bytes, networkDelivery);
    }

    void Record(string name, ulong to, byte[] bytes, NetworkDelivery delivery)
    {
        if (!m_NetworkManager.IsListening) throw new InvalidOperationException("NetworkManager is not listening; start a server or client first.");
        if (to == m_NetworkManager.LocalClientId) return;
        Outbox.Add(new SentNamedMessage { Name = name, To = to, Bytes = (byte[])bytes.Clone(), Delivery = delivery });
    }

    // Host-driving: hands the bytes to this peer's handler for the name as from sender. No manager or
    // no handler: nothing happens. An exception in the handler is logged, as Netcode does.
    public static void Deliver(string name, ulong sender, byte[] bytes)
    {
        NetworkManager nm = NetworkManager.Singleton;
        CustomMessagingManager mm = nm != null ? nm.CustomMessagingManager : null;
        if (mm == null || !mm.m_Handlers.TryGetValue(name, out HandleNamedMessageDelegate handler) || handler == null) return;
        var reader = new FastBufferReader(bytes ?? Array.Empty<byte>(), Allocator.None);
        try
        {
            handler(sender, reader);
        }
        catch (Exception e)
        {
            Debug.LogError(e.ToString());
        }
    }
}
