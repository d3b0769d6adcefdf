/*
 * Removes assembly references that no type reference in the assembly points to. Each type
 * reference's assembly scope name is collected during the visit. Once the whole assembly has been
 * walked, each main-module reference whose full name was not collected is dropped, with a debug
 * log per removal.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Log;
using Mono.Cecil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Core
{
    /// <summary>
    /// As a result of updates to code, certain assemblies may no longer be referenced.
    /// This visitor removes those dangling references to unused assemblies from the output assembly.
    /// </summary>
    public class DanglingAssemblyReferenceRemover : Visitor
    {
        private readonly IAPIUpdaterListener _logger;
        /// <summary>
        /// Full names of assembly scopes seen so far; it is never cleared, so names gathered in one
        /// visited assembly also keep references in any later assembly visited by the same
        /// instance.
        /// </summary>
        private ISet<string> _seen = new HashSet<string>();

        public DanglingAssemblyReferenceRemover(IAPIUpdaterListener logger)
        {
            _logger = logger;
        }

        protected override void Visit(TypeReference typeReference, Context context)
        {
            // Only scopes that are assembly name references are recorded; other scope kinds add
            // nothing.
            var typeScope = typeReference.Scope as AssemblyNameReference;

            if (typeScope != null)
            {
                if (!_seen.Contains(typeScope.FullName))
                {
                    _seen.Add(typeScope.FullName);
                }
            }

            base.Visit(typeReference, context);
        }

        protected override void Visit(AssemblyDefinition assemblyDefinition, Context context)
        {
            // The base visit walks the whole assembly first, so _seen is complete before any
            // reference is judged.
            base.Visit(assemblyDefinition, context);

            foreach (var typeScope in _seen)
            {
                _logger.Log(LogLevel.Trace, string.Format("Type referencing '{0}' found.", typeScope));
            }

            // Walking backwards keeps RemoveAt from shifting entries not yet checked.
            for (int i = assemblyDefinition.MainModule.AssemblyReferences.Count - 1; i >= 0; i--)
            {
                if (!_seen.Contains(assemblyDefinition.MainModule.AssemblyReferences[i].FullName))
                {
                    _logger.Log(
                        LogLevel.Debug,
                        string.Format(
                            "Removing '{0}' from '{1}' list of referenced assemblies (no type referencing this assembly was found).",
                            assemblyDefinition.MainModule.AssemblyReferences[i].FullName,
                            assemblyDefinition.Name.Name));

                    assemblyDefinition.MainModule.AssemblyReferences.RemoveAt(i);
                }
            }
        }
    }
}
