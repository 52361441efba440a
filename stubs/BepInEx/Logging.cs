// Stand-in for BepInEx (BepInEx.Logging): log sources writing to standard output and BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        /// <summary>
        /// LogFatal and LogDebug, which the library's ManualLogSource has, are missing here.
        /// </summary>
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        private static readonly object Lock = new();
        internal static ManualLogSource Source { get; } = new ManualLogSource("BepInEx");

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        /// <summary>One line "[Level  :Source] text" to Console.Out and to &lt;root&gt;/BepInEx/LogOutput.log.</summary>
        internal static void Write(LogLevel level, string source, object data)
        {
            string line = string.Format("[{0,-7}:{1,10}] {2}", level, source, data);
            lock (Lock)
            {
                System.Console.Out.WriteLine(line);
                if (!Paths.RootSet) return;
                try
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    // The log is appended across runs, whereas the library's disk log is recreated
                    // on each launch by default.
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
