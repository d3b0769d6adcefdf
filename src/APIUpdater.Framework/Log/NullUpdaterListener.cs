namespace APIUpdater.Framework.Log
{
    /// <summary>
    /// Drops every message.
    /// </summary>
    public class NullUpdaterListener : IAPIUpdaterListener
    {
        public void Log(LogLevel level, string message, params object[] args)
        {
        }
    }
}
