// Stand-in for UnityEngine's Debug: log lines go to Console.Error, as Unity's player log would hold them.
using System;

namespace UnityEngine;

public static class Debug
{
    public static void Log(object message) => Write("Log", message);
    public static void LogWarning(object message) => Write("Warning", message);
    public static void LogError(object message) => Write("Error", message);

    private static void Write(string kind, object message) =>
        Console.Error.WriteLine(kind == "Log" ? message?.ToString() ?? "Null" : kind + ": " + (message?.ToString() ?? "Null"));
}
