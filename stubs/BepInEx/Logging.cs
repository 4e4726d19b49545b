// Stand-in for BepInEx (Logging: ManualLogSource, LogLevel, LogEventArgs): plain working replacement, not BepInEx's code.
using System;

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
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public object Source { get; }

        public LogEventArgs(object data, LogLevel level, object source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        /// <summary>The BepInEx console line, e.g. "[Info   :SimpleOptimize] text".</summary>
        public override string ToString() => $"[{Level,-7}:{(Source as ManualLogSource)?.SourceName,10}] {Data}";
    }

    /// <summary>
    /// A named log source. Each entry raises LogEvent and is printed to Console.Out the way the
    /// BepInEx console does; Debug entries stay off the console, as with BepInEx's default levels.
    /// </summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            if (level != LogLevel.Debug)
                Console.Out.WriteLine(args.ToString());
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
