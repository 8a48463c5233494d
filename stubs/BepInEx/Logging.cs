// Stand-in for the BepInEx mod loader's logging: log sources that write to the console.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Write(this, level, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        internal static ManualLogSource LogSource { get; } = CreateLogSource("BepInEx");

        /// <summary>Raised for every line written, with the source, level and text.</summary>
        public static event Action<ManualLogSource, LogLevel, string> LogWritten;

        /// <summary>
        /// Unlike BepInEx, whose CreateLogSource also adds the new source to Logger.Sources, this
        /// stub only constructs it, and Write prints straight to the console.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            ManualLogSource source = new ManualLogSource(sourceName);
            return source;
        }

        internal static void Write(ManualLogSource source, LogLevel level, object data)
        {
            string text = data?.ToString() ?? "";
            Console.WriteLine($"[{level,-7}:{source.SourceName,10}] {text}");
            LogWritten?.Invoke(source, level, text);
        }
    }
}
