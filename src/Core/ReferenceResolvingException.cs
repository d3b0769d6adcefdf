/*
 * Exception carrying the assembly definition involved and a reason string as public readonly
 * fields set at construction.
 */
using System;
using Mono.Cecil;

namespace AssemblyUpdater.Core
{
    class ReferenceResolvingException : Exception
    {
        public readonly AssemblyDefinition AssemblyDefinition;
        public readonly string Reason;

        public ReferenceResolvingException(AssemblyDefinition assemblyDefinition, string reason)
        {
            AssemblyDefinition = assemblyDefinition;
            Reason = reason;
        }
    }
}
