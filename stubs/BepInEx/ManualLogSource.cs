// Stand-in for BepInEx's log source: each line, "[Level  :Source] message", goes to standard output
// and is appended to LogOutput.log in BepInEx's folder.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object Lock = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (Lock)
            {
                Console.WriteLine(line);
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }
    }
}
