// Stand-in for BepInEx 5's logging (BepInEx.Logging): log sources and the console's lines. Every
// line is kept in Logger.Lines as "[Level  : Source] text"; Logger.Echo also prints it.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public static class Logger
    {
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level,-7}: {source}] {data}";
            lock (Lines) Lines.Add(line);
            if (Echo) Console.Out.WriteLine(line);
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// Writes straight into Logger.Lines, while in BepInEx a source raises its LogEvent and the
        /// registered listeners decide where the line goes.
        /// </summary>
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
