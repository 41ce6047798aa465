// Stand-in for BepInEx.Logging: log sources whose lines are printed to the console.
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// Log sources here print each line straight to the console and then raise MessageLogged,
    /// whereas BepInEx hands lines to its registered log listeners.
    /// </summary>
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public static class Logger
    {
        /// <summary>Raised for every line written by any source, after it is printed.</summary>
        public static event Action<LogLevel, string, string> MessageLogged;

        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        internal static void Write(LogLevel level, string source, object data)
        {
            string text = data?.ToString();
            Console.WriteLine("[{0,-7}:{1,10}] {2}", level, source, text);
            MessageLogged?.Invoke(level, source, text);
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) { Logger.Write(level, SourceName, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
    }
}
