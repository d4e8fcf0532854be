// Stand-in for Unity Netcode's exceptions thrown when a call doesn't fit the session's state.
using System;

namespace Unity.Netcode;

public class NotServerException : Exception
{
    public NotServerException(string message) : base(message) { }
}

public class NotListeningException : Exception
{
    public NotListeningException(string message) : base(message) { }
}

public class SpawnStateException : Exception
{
    public SpawnStateException(string message) : base(message) { }
}
