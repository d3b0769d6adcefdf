/*
 * Runs the updater as its own dotnet process on a copy of a sample assembly and checks its exit
 * code and standard output. ProgramFiles, NUGET_PACKAGES and NUGET_STANDIN_FEED each point at a
 * fresh temporary folder. Helpers build those folders empty, as a program files tree with a
 * .NETCoreApp v10.0 reference folder, or as a packages tree in id/version/lib layout. Each test
 * combines them so the reference folder, the packages or a restore tool is present or missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AssemblyUpdater.Tests
{
    /// <summary>
    /// The sample targets .NETCoreApp, so its references come from a reference folder under the
    /// program files folder. Each run is a process of its own, so no other test sees its variables.
    /// </summary>
    public class ReferenceFolderTests
    {
        static string Folder()
        {
            // Each call creates a new empty directory under the temp path, so no two calls share
            // contents, and nothing here deletes them.
            return Directory.CreateTempSubdirectory().FullName;
        }

        static string ProgramFilesWithReferenceFolder()
        {
            var programFiles = Folder();
            // The tree is Reference Assemblies/Microsoft/Framework/identifier/version; the
            // portable case expects a further Profile/name level under its version.
            var referenceFolder = Path.Combine(programFiles, "Reference Assemblies", "Microsoft", "Framework", ".NETCoreApp", "v10.0");
            Directory.CreateDirectory(referenceFolder);
            foreach (var file in Directory.GetFiles(Path.Combine(Updater.Stubs, "ReferenceFolder")))
                File.Copy(file, Path.Combine(referenceFolder, Path.GetFileName(file)));
            return programFiles;
        }

        // A packages folder ("id/version") holding the module that receives the moved type.
        static string PackagesWithEngineModule()
        {
            var packages = Folder();
            // Only EngineModule.dll goes into the lib/net10.0 folder of enginemodule 1.0.0; the
            // helper adds no other package.
            var lib = Directory.CreateDirectory(Path.Combine(packages, "enginemodule", "1.0.0", "lib", "net10.0")).FullName;
            File.Copy(Path.Combine(Updater.Stubs, "EngineModule.dll"), Path.Combine(lib, "EngineModule.dll"));
            return packages;
        }

        /// <summary>
        /// Returns the exit code and all of stdout; extra options go after the fixed arguments and
        /// before the trailing UnityEngine.dll path, which always comes last.
        /// </summary>
        static Tuple<int, string> Update(string sample, string programFiles, string packages, string feed, params string[] options)
        {
            // Only the API assembly on the search path: the module must come from the packages.
            var api = Folder();
            File.Copy(Updater.EngineApi, Path.Combine(api, "UnityEngine.dll"));
            // Redirecting standard output requires UseShellExecute to be false.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            var args = new[] { Path.Combine(Updater.Stubs, "AssemblyUpdater.dll"), "-a", sample, "--api-version", "2.0", "-s", api };
            // ArgumentList passes each element as a single argument, so temp paths containing
            // spaces are not split.
            foreach (var arg in args.Concat(options).Concat(new[] { Path.Combine(api, "UnityEngine.dll") }))
                start.ArgumentList.Add(arg);
            // These variables are set only for the child process, so the test process's
            // environment is unchanged.
            start.Environment["ProgramFiles"] = programFiles;
            start.Environment["NUGET_PACKAGES"] = packages;
            start.Environment["NUGET_STANDIN_FEED"] = feed;

            using (var process = Process.Start(start))
            {
                // Reading to the end before WaitForExit keeps the child from blocking on a full
                // output pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        [Fact]
        public void MissingReferenceFolder_Exits65WithTheMessage()
        {
            // All three folders are empty, so the updater finds no reference folder for the
            // sample's target.
            var result = Update(Updater.CopyOfSample(), Folder(), Folder(), Folder());

            Assert.Equal(65, result.Item1);
            Assert.Contains("Assembly reference folder does not exist", result.Item2);

            // A portable profile's assemblies sit in the profile's own folder.
            var portable = Updater.CopyOfSample();
            // Reading from a MemoryStream releases the file, so Write can overwrite the same path.
            using (var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(portable))))
            {
                var framework = module.Assembly.CustomAttributes.Single(a => a.AttributeType.Name == "TargetFrameworkAttribute");
                // Replaces the first argument of TargetFrameworkAttribute, keeping its type, so
                // the target names a portable profile.
                framework.ConstructorArguments[0] = new CustomAttributeArgument(framework.ConstructorArguments[0].Type, ".NETPortable,Version=v4.5,Profile=Profile7");
                module.Write(portable);
            }
            // The trailing quote makes the check require that the path in the message ends right
            // after Profile7.
            Assert.Contains(Path.Combine(".NETPortable", "v4.5", "Profile", "Profile7") + "'", Update(portable, Folder(), Folder(), Folder()).Item2);
        }

        [Fact]
        public void ResolvedPackages_LetTheUpdateFinish()
        {
            // The placeholder package is not in the folder: its "_._" asset is skipped.
            Assert.Equal(0, Update(Updater.CopyOfSample(), ProgramFilesWithReferenceFolder(), PackagesWithEngineModule(), Folder()).Item1);
        }

        [Fact]
        public void MissingPackages_AreRestoredByNuGetAndTheUpdateFinishes()
        {
            var feed = PackagesWithEngineModule();
            // The feed gets an empty placeholder/1.0.0 folder besides enginemodule.
            Directory.CreateDirectory(Path.Combine(feed, "placeholder", "1.0.0"));
            var packages = Folder();

            var result = Update(Updater.CopyOfSample(), ProgramFilesWithReferenceFolder(), packages, feed, "--nuget", Path.Combine(Updater.Stubs, "nuget"));

            Assert.Equal(0, result.Item1);
            // The module appearing in the empty packages folder shows the restore wrote there.
            Assert.True(File.Exists(Path.Combine(packages, "enginemodule", "1.0.0", "lib", "net10.0", "EngineModule.dll")));
        }

        [Fact]
        public void MissingPackages_WithoutNuGet_Exit65()
        {
            // The feed holds the module, but without a --nuget option nothing copies it into the
            // empty packages folder.
            var result = Update(Updater.CopyOfSample(), ProgramFilesWithReferenceFolder(), Folder(), PackagesWithEngineModule());

            Assert.Equal(65, result.Item1);
            Assert.Contains("could not be resolved", result.Item2);
        }
    }
}
