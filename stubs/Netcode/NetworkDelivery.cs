// Stand-in for Unity Netcode's NetworkDelivery: how a message would travel. One process, so it is only recorded.
namespace Unity.Netcode;

public enum NetworkDelivery
{
    Unreliable,
    UnreliableSequenced,
    Reliable,
    ReliableSequenced,
    ReliableFragmentedSequenced,
}
