// Replacement for the editor's NuGet package resolver: reads the compile assets that a
// project.lock.json lists for the target moniker and maps them to the files of the local packages
// folder (NUGET_PACKAGES, else the user's .nuget/packages).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEditor.Scripting.Compilers
{
    public class NuGetPackageResolver
    {
        public string ProjectLockFile { get; set; }

        public string TargetMoniker { get; set; }

        /// <summary>
        /// The paths of the compile assets; throws when one is not in the packages folder.
        /// </summary>
        public string[] Resolve()
        {
            var packagesFolder = Environment.GetEnvironmentVariable("NUGET_PACKAGES");
            if (string.IsNullOrEmpty(packagesFolder))
                packagesFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");

            var paths = new List<string>();
            using (var lockFile = JsonDocument.Parse(File.ReadAllText(ProjectLockFile)))
            {
                foreach (var package in lockFile.RootElement.GetProperty("targets").GetProperty(TargetMoniker).EnumerateObject())
                {
                    JsonElement compile;
                    if (!package.Value.TryGetProperty("compile", out compile))
                        continue;

                    // A package "Id/Version" sits in the folder "id/version".
                    var packageFolder = Path.Combine(packagesFolder, package.Name.ToLowerInvariant());
                    foreach (var asset in compile.EnumerateObject())
                    {
                        // "_._" only marks a package that brings nothing to compile against.
                        if (Path.GetFileName(asset.Name) == "_._")
                            continue;

                        var path = Path.Combine(packageFolder, asset.Name);
                        if (!File.Exists(path))
                            throw new FileNotFoundException("Package asset not found.", path);
                        paths.Add(path);
                    }
                }
            }

            return paths.ToArray();
        }
    }
}
