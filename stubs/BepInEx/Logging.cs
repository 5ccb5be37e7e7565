// Stand-in for BepInEx.Logging (BepInEx plug-in loader): log sources whose messages reach
// Logger.Logged, which the host prints.
using System;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel { None = 0, Error = 2, Warning = 4, Info = 16, Debug = 32 }

public static class Logger
{
    // level, source name, message text.
    public static event Action<LogLevel, string, string> Logged;

    internal static void Raise(LogLevel level, string source, object data) => Logged?.Invoke(level, source, data?.ToString() ?? "");
}

public class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void Log(LogLevel level, object data) => Logger.Raise(level, SourceName, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
}
