// Small working replacement of BepInEx's logging: each source prints "[Level  :Source] message".
namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // Writes straight to the console; BepInEx's ManualLogSource instead raises its
            // LogEvent for registered log listeners.
            lock (System.Console.Out) System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    }

    public static partial class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
