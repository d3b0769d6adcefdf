// Replacement for the editor's process wrapper: a small working wrapper over
// System.Diagnostics.Process that collects standard output while the program runs.
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace UnityEditor.Utils
{
    public class Program : IDisposable
    {
        private readonly Process process;
        private Task<string> standardOutput;

        public Program(ProcessStartInfo startInfo)
        {
            process = new Process { StartInfo = startInfo };
        }

        public int ExitCode
        {
            get { return process.ExitCode; }
        }

        public void Start()
        {
            process.Start();
            // Read while the program runs, so that a full pipe cannot stall it.
            if (process.StartInfo.RedirectStandardOutput)
                standardOutput = process.StandardOutput.ReadToEndAsync();
        }

        public void WaitForExit()
        {
            process.WaitForExit();
        }

        public string GetStandardOutputAsString()
        {
            return standardOutput != null ? standardOutput.Result : string.Empty;
        }

        public void Dispose()
        {
            process.Dispose();
        }
    }
}
