// Stand-in for the NuGet command-line program, a host program that is not rebuilt here:
// "nuget restore <project.json>" copies each package that the project.lock.json beside it names
// from the local folder that NUGET_STANDIN_FEED names ("id/version" folders) into the packages
// folder (NUGET_PACKAGES, else the user's .nuget/packages), and exits 1 when one is missing.
// The -Source it is given is ignored; nothing goes to the network.
using System;
using System.IO;
using System.Text.Json;

namespace NuGetStandIn
{
    public static class Restore
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || args[0] != "restore")
            {
                Console.WriteLine("usage: nuget restore <project.json>");
                return 1;
            }

            var feed = Environment.GetEnvironmentVariable("NUGET_STANDIN_FEED") ?? string.Empty;
            var packages = Environment.GetEnvironmentVariable("NUGET_PACKAGES");
            if (string.IsNullOrEmpty(packages))
                packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");

            var lockFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[1])), "project.lock.json");
            using (var json = JsonDocument.Parse(File.ReadAllText(lockFile)))
            {
                foreach (var library in json.RootElement.GetProperty("libraries").EnumerateObject())
                {
                    var folder = library.Name.ToLowerInvariant();
                    var source = Path.Combine(feed, folder);
                    if (!Directory.Exists(source))
                    {
                        Console.WriteLine("Unable to find package {0} in '{1}'.", library.Name, feed);
                        return 1;
                    }

                    foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                    {
                        var target = Path.Combine(packages, folder, Path.GetRelativePath(source, file));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(file, target, true);
                    }

                    Console.WriteLine("Restored {0}.", library.Name);
                }
            }

            return 0;
        }
    }
}
