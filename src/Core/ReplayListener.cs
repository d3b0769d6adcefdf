/*
 * Listener that keeps each formatted message in memory, whatever its level, so messages can be
 * read back through Log, cleared with Reset or joined into one string.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Log;

namespace AssemblyUpdater.Core
{
    public class ReplayListener : IAPIUpdaterListener
    {
        private IList<string> log = new List<string>();
        private IList<string> console = new List<string>();

        void IAPIUpdaterListener.Log(LogLevel level, string message, params object[] args)
        {
            log.Add(string.Format(message, args));
        }

        public IEnumerable<string> Log
        {
            get
            {
                return log;
            }
        }

        public void Reset()
        {
            log.Clear();
        }

        public IEnumerable<string> Console
        {
            get
            {
                return console;
            }
        }

        public override string ToString()
        {
            // Messages are separated by CRLF, with none after the last.
            return string.Join("\r\n", Log);
        }
    }
}
