using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Data;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using UnityEditor.Scripting.Compilers;
using UnityEditor.Utils;

namespace AssemblyUpdater.Core
{
    /// <summary>
    ///     Exposes context that gets passed into every <a href="AssemblyUpdater.Steps.IAssemblyUpdaterStep.html">IAssemblyUpdaterStep</a>.
    /// </summary>
    public class AssemblyUpdaterContext
    {
        /// <summary>
        ///     To specify recursive search for assemblies (DLLs).
        /// </summary>
        public const string RecursiveSearchMarker = "+";

        private bool cancel;

        private AssemblyUpdaterContext(AssemblyDefinition assembly, UpdaterMode mode, IAPIUpdaterListener listener)
        {
            Assembly = assembly;
            // Steps may log without null checks because a listener is always present.
            Listener = listener ?? new NullUpdaterListener();
            Mode = mode;
        }

        /// <summary>
        ///     Creates a default <a href="AssemblyUpdaterContext.html">AssemblyUpdaterContext</a>
        /// </summary>
        /// <param name="assembly">The <a href="http://www.mono-project.com/docs/tools+libraries/libraries/Mono.Cecil/">AssemblyDefinition</a></param>
        /// <returns>The <a href="AssemblyUpdaterContext.html">AssemblyUpdaterContext</a></returns>
        public static AssemblyUpdaterContext From(AssemblyDefinition assembly)
        {
            // Built from an already loaded assembly, so there are no search paths and no
            // configuration; the caller must set Configuration.
            return new AssemblyUpdaterContext(assembly, UpdaterMode.Apply, null) { AssemblyPath = "N/A" };
        }

        /// <summary>
        ///     Create a basic <a href="AssemblyUpdaterContext.html">AssemblyUpdaterContext</a>
        /// </summary>
        /// <param name="assemblyPath">Path to target assembly DLL</param>
        /// <param name="assemblySearchPaths">List of folder paths to find the target assemblies' dependencies. Note that subfolders are specified by using <code>+</code> prefix</param>
        /// <param name="nugetPath">The path for the nuget.exe used to restore .NET Core packages.</param>
        /// <param name="mode">The <a href="UpdaterMode.html">UpdaterMode</a>, it either Verify or Apply. Default value is Apply.</param>
        /// <param name="listener">The listener that will receive any log statement, default it is a <a href="APIUpdater.Framework.Log.NullUpdaterListener.html">NullUpdaterListener</a>.</param>
        /// <returns>The <a href="AssemblyUpdaterContext.html">AssemblyUpdaterContext</a></returns>
        public static AssemblyUpdaterContext From(string assemblyPath, string[] assemblySearchPaths, string nugetPath, UpdaterMode mode = UpdaterMode.Apply, IAPIUpdaterListener listener = null)
        {
            return From(assemblyPath, null, assemblySearchPaths, nugetPath, mode, listener);
        }

        /// <summary>
        ///     Complete <a href="AssemblyUpdaterContext.html">AssemblyUpdaterContext</a>
        /// </summary>
        /// <param name="assemblyPath">Path to target assembly DLL</param>
        /// <param name="configuration">Configuration <a href="APIUpdater.Framework.Configuration.html#APIUpdater_Framework_Configuration_IConfigurationProvider">IConfigurationProvider</a> containing the replacement rules</param>
        /// <param name="assemblySearchPaths">List of folder paths to find the target assemblies' dependencies. Note that subfolders are specified by using <code>+</code> prefix</param>
        /// <param name="nugetPath">The path for the nuget.exe used to restore .NET Core packages.</param>
        /// <param name="mode">The <a href="UpdaterMode.html">UpdaterMode</a>, it either Verify or Apply. Default value is Apply.</param>
        /// <param name="listener">The listener that will receive any log statement, default it is a <a href="APIUpdater.Framework.Log.NullUpdaterListener.html">NullUpdaterListener</a>.</param>
        /// <returns>The <a href="AssemblyUpdaterContext.html">AssemblyUpdaterContext</a></returns>
        public static AssemblyUpdaterContext From(string assemblyPath, IConfigurationProvider configuration, string[] assemblySearchPaths, string nugetPath, UpdaterMode mode = UpdaterMode.Apply, IAPIUpdaterListener listener = null)
        {
            var effectiveListener = listener ?? new NullUpdaterListener();
            // Verify mode only needs read access, so read-only files can still be checked.
            var access = mode == UpdaterMode.Verify ? FileAccess.Read : FileAccess.ReadWrite;

            // The same target is forced on a passed configuration as on the one Program builds.
            if (configuration != null) configuration.Target = APIUpdaterType.StandaloneApplication;
            return new AssemblyUpdaterContext(ReadAssembly(assemblyPath, effectiveListener, access, nugetPath, assemblySearchPaths), mode, effectiveListener)
            {
                AssemblyPath = assemblyPath, Configuration = configuration, SearchPaths = assemblySearchPaths
            };
        }

        /// <summary>
        ///     The list of folders to index in order to find dependencies of the target assembly.
        /// </summary>
        public string[] SearchPaths { get; private set; }

        /// <summary>
        ///     The path of the target assembly. Without setting any of <a href="AssemblyUpdaterContext.html#AssemblyUpdater_Core_AssemblyUpdaterContext_SearchPaths">SearchPaths</a> or <a href="AssemblyUpdaterContext.html#AssemblyUpdater_Core_AssemblyUpdaterContext_Configuration">Configuration</a> this will be <code>N/A</code>.
        /// </summary>
        public string AssemblyPath { get; private set; }

        /// <summary>
        ///     The listener that will receive any log statement in the whole process.
        /// </summary>
        public IAPIUpdaterListener Listener { get; private set; }

        /// <summary>
        ///     The target assembly.
        /// </summary>
        public AssemblyDefinition Assembly { get; private set; }

        /// <summary>
        ///     A boolean flag that allow/cancel the process. Once this flag is set to <code>true</code> the <a href="AssemblyUpdater.Core.AssemblyUpdaterPipeline.html#AssemblyUpdater_Core_AssemblyUpdaterPipeline_Run_AssemblyUpdater_Core_AssemblyUpdaterContext_">Run </a> will no longer execute more <a href="AssemblyUpdater.Steps.IAssemblyUpdaterStep.html">IAssemblyUpdaterStep</a>.
        /// </summary>
        public bool Cancel
        {
            get { return this.cancel; }
            set
            {
                this.cancel = value;
                // Cancelling also clears the request for another pass, so Run's loop cannot
                // restart after a cancel.
                if (this.cancel) RequiresAnotherPass = false;
            }
        }

        /// <summary>
        ///     A boolean flag that causes the <a href="AssemblyUpdater.Core.AssemblyUpdaterPipeline.html#AssemblyUpdater_Core_AssemblyUpdaterPipeline_Run_AssemblyUpdater_Core_AssemblyUpdaterContext_">Run</a> to push the <a href="AssemblyUpdater.Core.AssemblyUpdaterContext.html">AssemblyUpdaterContext</a> through the entire <a href="AssemblyUpdater.Core.AssemblyUpdaterPipeline.html">AssemblyUpdaterPipeline</a> one more time.
        /// </summary>
        public bool RequiresAnotherPass { get; set; }

        /// <summary>
        ///     Represents the status of the context, either Apply or Verify.
        /// </summary>
        public UpdaterMode Mode { get; private set; }

        /// <summary>
        ///     Returns a value that indicates if an update is required. Useful when using <a href="UpdaterMode.html">UpdaterMode.Verify</a> Mode.
        /// </summary>
        public bool RequireUpdate { get; set; }

        /// <summary>
        ///     A <a href="APIUpdater.Framework.Configuration.html#APIUpdater_Framework_Configuration_IConfigurationProvider">IConfigurationProvider</a> with the replacement rules. This should never be <code>null</code>.
        /// </summary>
        public IConfigurationProvider Configuration { get; internal set; }

        private static AssemblyDefinition ReadAssembly(string assemblyPath, IAPIUpdaterListener listener, FileAccess mode, string nugetPath, params string[] searchPaths)
        {
            var resolver = new DefaultAssemblyResolver();
            // The target's own folder is searched before the configured folders.
            resolver.AddSearchDirectory(Path.GetDirectoryName(assemblyPath));
            foreach (var directory in ExpandSearchPaths(searchPaths))
            {
                resolver.AddSearchDirectory(directory);
            }

            var readerParameters = new ReaderParameters
            {
                AssemblyResolver = resolver,
                ReadWrite = mode == FileAccess.ReadWrite,
                ThrowIfSymbolsAreNotMatching = false,
                SymbolReaderProvider = CecilExtensions.SymbolReaderProviderFor(assemblyPath)
            };

            // The framework folder is only known after reading the assembly, so it is added to the
            // resolver afterwards; resolution is lazy, so it still takes effect.
            var assemblyDefinition = AssemblyDefinition.ReadAssembly(assemblyPath, readerParameters);

            AddFrameworkFolderToSearchPath(assemblyDefinition, resolver, listener, nugetPath);

            return assemblyDefinition;
        }

        private static void AddFrameworkFolderToSearchPath(AssemblyDefinition assemblyDefinition, DefaultAssemblyResolver resolver, IAPIUpdaterListener listener, string nugetPath)
        {
            // SingleOrDefault throws if more than one attribute type name contains
            // "TargetFramework".
            var targetFramework = assemblyDefinition.CustomAttributes.SingleOrDefault(ca => ca.AttributeType.FullName.Contains("TargetFramework"));
            if (targetFramework == null)
                return;

            var frameworkFolder = AssemblyReferenceFolderFromTargetFrameworkAttribute(targetFramework, listener);
            if (frameworkFolder == null)
                return;

            // A referenced framework folder that is missing stops the run (exit 65) instead of
            // failing later during reference resolution.
            if (!Directory.Exists(frameworkFolder))
                throw new ReferenceResolvingException(assemblyDefinition, string.Format("Assembly reference folder does not exist: '{0}'", frameworkFolder));

            var projectJsonPath = Path.Combine(frameworkFolder, "project.json");

            if (!File.Exists(projectJsonPath))
            {
                // found no project.json; plain old assembly, just use the folder
                listener.Log(LogLevel.Debug, "Added '{0}' to assembly search path.", frameworkFolder);
                resolver.AddSearchDirectory(frameworkFolder);
                return;
            }

            var lockFile = Path.Combine(frameworkFolder, "project.lock.json");
            if (!File.Exists(lockFile))
                throw new ReferenceResolvingException(assemblyDefinition, string.Format("Project lock file does not exist: '{0}'", lockFile));

            // we have a project.json & lockfile, use nuget to get versions of the assemblies the project actually needs.
            var packageResolver = new NuGetPackageResolver
            {
                ProjectLockFile = lockFile,
                TargetMoniker = (string) targetFramework.ConstructorArguments[0].Value
            };

            string[] resolvedPaths;
            try
            {
                resolvedPaths = packageResolver.Resolve();
            }
            catch (Exception)
            {
                // With no NuGet path, the first resolve failure is final.
                if (string.IsNullOrEmpty(nugetPath))
                {
                    listener.Log(LogLevel.Debug, "Skipping restoring NuGet packages because NuGet path was empty.");
                    throw new ReferenceResolvingException(assemblyDefinition, string.Format("references specified in '{0}' could not be resolved", lockFile));
                }

                try
                {
                    // if we failed the first time, lets run `nuget restore` and try again
                    RunNuGet(nugetPath, projectJsonPath, listener);
                    // Resolve runs again only after the restore; a restore failing with a nonzero
                    // exit code is just logged, so this second resolve decides the outcome.
                    resolvedPaths = packageResolver.Resolve();
                }
                catch (Exception e)
                {
                    listener.Log(LogLevel.Debug, "Failed to resolve NuGet references: " + e);
                    throw new ReferenceResolvingException(assemblyDefinition, string.Format("references specified in '{0}' could not be resolved", lockFile));
                }
            }

            // add the folders of all resolved assemblies to the search path
            foreach (var resolvedPath in resolvedPaths)
            {
                var dir = Path.GetDirectoryName(resolvedPath);
                listener.Log(LogLevel.Debug, "Added '{0}' to assembly search path.", dir);
                resolver.AddSearchDirectory(dir);
            }
        }

        private static void RunNuGet(string nugetPath, string projectJsonPath, IAPIUpdaterListener listener)
        {
            // The restore always uses the public nuget.org v3 feed and never prompts.
            var arguments = string.Format("restore \"{0}\" -NonInteractive -Source https://api.nuget.org/v3/index.json", projectJsonPath);
            var startInfo = new System.Diagnostics.ProcessStartInfo(nugetPath, arguments)
            {
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };

            listener.Log(LogLevel.Information, "Restoring NuGet packages for " + projectJsonPath);
            using (var program = new Program(startInfo))
            {
                program.Start();
                // Waits without a timeout; a hanging restore blocks the updater.
                program.WaitForExit();
                if (program.ExitCode != 0)
                    listener.Log(LogLevel.Critical, "Failed to run nuget: " + program.GetStandardOutputAsString());
            }
        }

        private static string AssemblyReferenceFolderFromTargetFrameworkAttribute(CustomAttribute targetFrameworkAttr, IAPIUpdaterListener listener)
        {
            var regex = new System.Text.RegularExpressions.Regex(@"\.NETCore|\.NETPortable|WindowsPhoneApp|WindowsPhone");

            // only .NETCore, portable and Windows Phone targets yield a framework version argument
            var targetFrameworkVersion = (string) targetFrameworkAttr.ConstructorArguments.SingleOrDefault(arg => arg.Type.FullName == typeof(string).FullName && regex.IsMatch((string) arg.Value)).Value;

            if (string.IsNullOrWhiteSpace(targetFrameworkVersion))
                return null;

            var programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if (string.IsNullOrWhiteSpace(programFilesX86))
                programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles");

            if (string.IsNullOrWhiteSpace(programFilesX86))
            {
                listener.Log(LogLevel.Warning, "Could not resolve program files folder. No framework assembly reference path will be added to the search path.");
                return null;
            }

            // Turns the framework name into a folder path:
            // ".NETPortable,Version=v4.5,Profile=Profile7" becomes ".NETPortable\v4.5\Profile\Profile7".
            var frameworkVersion = targetFrameworkVersion.Replace(",Version=", @"\").Replace(",Profile=", @"\Profile\");

            var frameworkVersionPath = Path.Combine(programFilesX86, (@"Reference Assemblies\Microsoft\Framework\" + frameworkVersion).Replace('\\', Path.DirectorySeparatorChar));

            return frameworkVersionPath;
        }

        private static IEnumerable<string> ExpandSearchPaths(IEnumerable<string> searchPaths)
        {
            var expanded = new List<string>();
            foreach (var pathSpec in searchPaths)
            {
                // Only a path starting with "+" is expanded into its subfolders.
                if (!pathSpec.StartsWith(RecursiveSearchMarker))
                {
                    expanded.Add(pathSpec.Unquote());
                    continue;
                }

                var path = pathSpec.Substring(1).Unquote();
                expanded.Add(path);
                // The root is always added; subfolders only when they hold at least one .dll,
                // though empty ones are still descended into.
                CollectDirectoriesRecursively(expanded, path);
            }

            return expanded;
        }

        private static void CollectDirectoriesRecursively(List<string> result, string path)
        {
            // Throws if the folder does not exist.
            var directories = Directory.GetDirectories(path);
            foreach (var dir in directories)
            {
                if (Directory.GetFiles(dir, "*.dll").Any())
                    result.Add(dir);

                CollectDirectoriesRecursively(result, dir);
            }
        }
    }
}
