// Stands in for BepInEx's ManualLogSource: log lines on the console and in BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object _gate = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes to the console and the log file itself, unlike BepInEx, whose source only raises
        /// an event that listeners write out.
        /// </summary>
        private void Log(string level, object data)
        {
            string line = string.Format("[{0,-7}:{1,10}] {2}", level, SourceName, data);
            lock (_gate)
            {
                Console.WriteLine(line);
                if (Paths.BepInExRootPath != null)
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }
    }
}
