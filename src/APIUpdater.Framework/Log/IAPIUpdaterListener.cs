namespace APIUpdater.Framework.Log
{
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Information = Info,
        Warning,
        Error,
        Critical
    }

    /// <summary>
    /// Receives the log of an update; the message is a format string for the arguments.
    /// </summary>
    public interface IAPIUpdaterListener
    {
        void Log(LogLevel level, string message, params object[] args);
    }
}
