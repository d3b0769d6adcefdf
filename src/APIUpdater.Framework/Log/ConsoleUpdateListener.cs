using System;

namespace APIUpdater.Framework.Log
{
    /// <summary>
    /// Writes each message at or above its threshold to standard output, marked with the
    /// listener's name and the message's level.
    /// </summary>
    public class ConsoleUpdateListener : IAPIUpdaterListener
    {
        private readonly LogLevel threshold;
        private readonly string name;

        public ConsoleUpdateListener(LogLevel threshold, string name)
        {
            this.threshold = threshold;
            this.name = name;
        }

        public void Log(LogLevel level, string message, params object[] args)
        {
            if (level < threshold)
                return;

            // A message given without arguments is already formatted and may hold braces.
            Console.WriteLine("[{0}] {1}: {2}", name, level, args.Length == 0 ? message : string.Format(message, args));
        }
    }
}
