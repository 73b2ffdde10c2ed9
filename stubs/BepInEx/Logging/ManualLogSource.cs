// Stand-in for BepInEx's logging (BepInEx.Logging), written from the add-ons' calls: each line goes to the console
// and, with the engine's log lines, to BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    /// <summary>A named log source; every line is written with its level and source.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            System.Console.Out.WriteLine(line);
            Logger.WriteToDisk(line);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        static StreamWriter disk;

        /// <summary>Appends a line to BepInEx/LogOutput.log, which each start of the game begins anew.</summary>
        internal static void WriteToDisk(string line)
        {
            lock (typeof(Logger)) WriteLine(line);
        }

        static void WriteLine(string line)
        {
            if (disk == null)
            {
                Directory.CreateDirectory(Paths.BepInExRootPath);
                disk = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), false) { AutoFlush = true };
                UnityEngine.Application.logMessageReceived += (text, stackTrace, type) => WriteToDisk(text);
            }
            disk.WriteLine(line);
        }
    }
}
