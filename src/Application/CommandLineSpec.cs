/*
 * Declares the updater's command line for the CommandLine parser, which fills one instance from
 * the arguments: named options by their attributes, and every remaining positional argument into
 * ConfigurationProviders.
 */
using System.Collections.Generic;
using CommandLine;

namespace AssemblyUpdater.Application
{
    /// <summary>
    /// The command line: the options, then the paths of the configuration assemblies.
    /// </summary>
    public class CommandLineSpec
    {
        [Option('a', "assembly", Required = true, HelpText = "The assembly to update.")]
        public string Assembly { get; set; }

        [Option("api-version", Required = true, HelpText = "The API compatibility version to stamp the assembly with.")]
        public string APIVersion { get; set; }

        /// <summary>
        /// Defaults to the empty string, so an omitted option still gives a non-null value.
        /// </summary>
        [Option('s', "search-path", Default = "", HelpText = "Comma-separated folders to resolve references from; a leading + adds the folder's subfolders.")]
        public string AssemblySearchFolders { get; set; }

        /// <summary>
        /// A bool option is a switch: false unless it is present.
        /// </summary>
        [Option("check-update-required", HelpText = "Only report whether an update is needed (exit code 2).")]
        public bool CheckUpdateRequired { get; set; }

        [Option("nuget", HelpText = "The NuGet program used to restore the packages of a .NETCore assembly.")]
        public string NuGetPath { get; set; }

        /// <summary>
        /// Zero, the default of long, when the option is absent.
        /// </summary>
        [Option("timestamp", HelpText = "When the caller started the updater, in ticks.")]
        public long TimeStamp { get; set; }

        /// <summary>
        /// A sequence at value index 0 collects all the remaining positional arguments, in order.
        /// </summary>
        [Value(0, MetaName = "configuration assemblies", HelpText = "The API assemblies whose obsolete members declare the update rules.")]
        public IEnumerable<string> ConfigurationProviders { get; set; }
    }
}
