/*
 * Checks whether a target assembly already carries the compatibility attribute for a requested API
 * version, and otherwise either verifies or rewrites it. Main parses the arguments, builds a
 * console listener and returns UpToDate early when the attribute already matches.
 * CheckForObsoleteAPIUsage runs the pipeline in Verify mode and only reports whether an update is
 * needed. UpdateAssembly runs it in Apply mode, stamps the attribute and writes the assembly back.
 * Both build a context from the comma-separated search folders and keep only the configuration
 * providers whose file names match assemblies the target references.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using AssemblyUpdater.Core;
using CommandLine;
using Mono.Cecil;
using Mono.Cecil.Rocks;

namespace AssemblyUpdater.Application 
{
    public class Program 
    {
        /// <summary>
        /// The result is a ReturnValues code. Unresolvable references get their own code, and any
        /// other exception is printed to standard error and mapped to InternalError.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                var config = ParseCommandLine(args);
                if (config == null)
                {
                    return ReturnValues.InvalidCommandLine;
                }

                var logger = ConsoleListener();
                LogStartupTime(logger, config.TimeStamp);

                // The attribute check opens the file on its own before any context or resolver is
                // set up, so an assembly that is already stamped skips all resolving work.
                if (AssemblyIsUpToDate(config.Assembly, config.APIVersion, logger)) return ReturnValues.UpToDate;

                return config.CheckUpdateRequired ? CheckForObsoleteAPIUsage(config, logger) : UpdateAssembly(config, logger);
            }
            catch (ReferenceResolvingException e)
            {
                // The exception carries the assembly whose references failed, and the message
                // names that assembly's main module file.
                Console.WriteLine("Failed to update assembly '{0}': {1}.", e.AssemblyDefinition.MainModule.FileName, e.Reason);
                return ReturnValues.CannotUpdateDueToUnresolvableReferences;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return ReturnValues.InternalError;
            }
        }

        private static int UpdateAssembly(CommandLineSpec config, ConsoleUpdateListener logger)
        {
            var context = AssemblyUpdaterContext.From(config.Assembly, SearchPathsFrom(config), config.NuGetPath, listener: logger);

            // A provider is kept only if its file name without extension equals a referenced
            // assembly name. For example, "Foo.Config.dll" is used only when some module
            // references an assembly named "Foo.Config".
            var configurationAssemblies = ReferencedAssembliesWithUpdatedAPIs(context.Assembly, config.ConfigurationProviders);
            context.Configuration = ConfigurationProviderFrom(configurationAssemblies);

            var updater = new AssemblyUpdaterPipeline();
            updater.Run(context);

            // When a step cancels, nothing is written and the file on disk keeps its old contents.
            if (context.Cancel) return ReturnValues.OperationCancelled;

            // FileMode.Open without truncation: Cecil empties the stream before it writes the
            // image, so no bytes of a longer original stay past its end.
            using (var targetAssembly = File.Open(config.Assembly, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                // The attribute is added after the pipeline has finished, so no step sees it. On
                // the next run, AssemblyIsUpToDate finds it and returns UpToDate.
                AddAPICompatibilityVersionAttribute(context, config.APIVersion);
                context.Assembly.Write(targetAssembly);
            }
            return ReturnValues.Success;
        }

        private static IConfigurationProvider ConfigurationProviderFrom(IEnumerable<string> configurationAssemblies)
        {
            // With no matching assemblies, the default provider is returned with its Target set.
            // Otherwise it serves as the base that ComputeConfigurationProvider combines with the
            // matching assemblies.
            var configurationProvider = DefaultConfiguration.Provider;
            configurationProvider.Target = APIUpdaterType.StandaloneApplication;

            return !configurationAssemblies.Any() ? configurationProvider : configurationAssemblies.ComputeConfigurationProvider(configurationProvider);
        }

        private static ConsoleUpdateListener ConsoleListener()
        {
            // An unset or blank variable means Critical. A value that names no LogLevel makes
            // Enum.Parse throw, and Main turns that into InternalError.
            var environmentVariable = Environment.GetEnvironmentVariable("UNITY_ASSEMBLYUPDATE_LOGTHRESHOLD");
            if (string.IsNullOrWhiteSpace(environmentVariable))
                environmentVariable = LogLevel.Critical.ToString();

            return new ConsoleUpdateListener((LogLevel) Enum.Parse(typeof (LogLevel), environmentVariable), "AssemblyUpdater");
        }

        private static int CheckForObsoleteAPIUsage(CommandLineSpec config, ConsoleUpdateListener logger)
        {
            var context = AssemblyUpdaterContext.From(config.Assembly, SearchPathsFrom(config), config.NuGetPath, UpdaterMode.Verify, logger);

            // Windows Runtime assemblies report Success without running any step.
            if (context.Assembly.Name.IsWindowsRuntime)
                return ReturnValues.Success;

            var updaterAvailableAssemblies = ReferencedAssembliesWithUpdatedAPIs(context.Assembly, config.ConfigurationProviders);
             
            // With no referenced provider assemblies there are no rules that could apply, so the
            // pipeline is not run at all.
            if (updaterAvailableAssemblies.Count == 0)
            {
                context.Listener.Log(LogLevel.Debug, "Assembly {0} does not reference any assemblies with updated API", config.Assembly);
                return ReturnValues.Success;
            }

            context.Configuration = ConfigurationProviderFrom(updaterAvailableAssemblies);

            var updater = new AssemblyUpdaterPipeline();
            updater.Run(context);

            // RequireUpdate is set by the steps while they run in Verify mode.
            return context.RequireUpdate ? ReturnValues.RequiresUpdate : ReturnValues.Success;
        }

        private static IList<string> ReferencedAssembliesWithUpdatedAPIs(AssemblyDefinition assembly, IEnumerable<string> configurationProviders)
        {
            // References are gathered from every module. The query is lazy, so it is evaluated
            // again for each candidate.
            var references = assembly.Modules.SelectMany(m => m.AssemblyReferences).Select(assemblyRef => assemblyRef.Name);
            return configurationProviders.Where(candidate => references.Contains(Path.GetFileNameWithoutExtension(candidate))).ToList();
        }

        private static void AddAPICompatibilityVersionAttribute(AssemblyUpdaterContext context, string apiVersion)
        {
            // AssemblyDefinition does not directly support adding things like custom
            // assembly attributes. The way to add those is to pass CustomAttributes
            // to the importReference method. In order to do so we need to import UnityEngine.dll.
            string unityEnginePath = UnityEngineAssemblyPathFrom(context);
            using (var unityEngine = AssemblyDefinition.ReadAssembly(unityEnginePath))
            {
                // We pass the constructor of the attribute type to importReference
                // and get back a MethodReference we can use to reference the attribute.
                var attributeType = unityEngine.MainModule.Types.Single(tr => tr.Name == "UnityAPICompatibilityVersionAttribute");
                // Single throws unless exactly one constructor takes one string parameter.
                var attributeConstructor = attributeType.GetConstructors().Single(ctor =>
                    ctor.HasParameters && 
                    ctor.Parameters.Count == 1 &&
                    ctor.Parameters[0].ParameterType == unityEngine.MainModule.TypeSystem.String);
                // Importing gives a constructor reference that is valid inside the target module,
                // which the attribute needs.
                var constructor = context.Assembly.MainModule.ImportReference(attributeConstructor);

                // We then use this method reference to create a new custom attribute instance.
                // Supply the string that specifies the API version.
                var attribute = new CustomAttribute(constructor);
                attribute.ConstructorArguments.Add(new CustomAttributeArgument(context.Assembly.MainModule.TypeSystem.String, apiVersion));
                context.Assembly.CustomAttributes.Add(attribute);
            }
        }

        private static string UnityEngineAssemblyPathFrom(AssemblyUpdaterContext context)
        {
            // Search paths are tried in command-line order, and the first folder holding
            // UnityEngine.dll wins. First throws if none of them has it.
            var paths = context.SearchPaths.Select(path => Path.Combine(path, "UnityEngine.dll"));
            return paths.First(File.Exists);
        }

        // Determine if an assembly is up-to-date, i.e. its target API version matches the expected value.
        private static bool AssemblyIsUpToDate(string assemblyPath, string apiVersion, ConsoleUpdateListener logger)
        {
            var sw = new Stopwatch();
            try
            {
                sw.Start();

                // The assembly is read without a resolver, because only its own attribute list is
                // inspected.
                using (var assembly = AssemblyDefinition.ReadAssembly(assemblyPath))
                {
                    var compatibilityAttribute = GetCompatibilityVersionFrom(assembly, apiVersion);
                    return compatibilityAttribute != null;
                }
            }
            finally
            {
                // Logging in finally reports the elapsed time even when reading the assembly
                // throws.
                logger.Log(LogLevel.Debug, "Time to check for API compatibility attribute: {0} ms", sw.ElapsedMilliseconds);
            }
        }

        private static CustomAttribute GetCompatibilityVersionFrom(AssemblyDefinition assembly, string apiVersion)
        {
            if (!assembly.HasCustomAttributes)
                return null;

            // A match needs a first constructor argument of type string equal to apiVersion by
            // ordinal comparison. SingleOrDefault throws if two attributes match.
            return assembly.CustomAttributes.SingleOrDefault(ca =>
                ca.AttributeType.FullName == "UnityEngine.UnityAPICompatibilityVersionAttribute" &&
                ca.HasConstructorArguments && ca.ConstructorArguments[0].Type == assembly.MainModule.TypeSystem.String &&
                (string) ca.ConstructorArguments[0].Value == apiVersion);
        }

        private static CommandLineSpec ParseCommandLine(string[] args)
        {
            var parser = new Parser(p => p.HelpWriter = Console.Out);
            var config = new CommandLineSpec();
            // On failure the parser writes help to standard output, and the null result makes Main
            // return InvalidCommandLine.
            if (parser.ParseArguments(args, config))
            {
                return config;
            }

            return null;
        }

        private static string[] SearchPathsFrom(CommandLineSpec config)
        {
            // Empty entries are dropped, so "a,,b," yields two paths, and each remaining entry is
            // passed through Unquote.
            return config.AssemblySearchFolders.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Unquote()).ToArray();
        }

        private static void LogStartupTime(ConsoleUpdateListener logger, long timeStamp)
        {
            // The stamp is in DateTime ticks of 100 ns. For example, a delta of 15,000,000 ticks
            // logs 1500 ms. A non-positive stamp or one later than now logs nothing.
            var delta = DateTime.Now.Ticks - timeStamp;
            if (timeStamp <= 0 || delta < 0)
                return;
            logger.Log(LogLevel.Debug, "Time to start updater: {0} ms", (long) TimeSpan.FromTicks(delta).TotalMilliseconds);
        }
    }
}
