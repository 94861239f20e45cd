// Stand-in for BepInEx.Logging.ManualLogSource: each line goes to standard output as
// "[Level  :Source] text", the way the loader's console shows it.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data)
        {
            lock (Console.Out) Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}
