/*
 * Points the main module's reference to one named assembly at a new version. It then visits the
 * whole assembly so that type references still scoped to another version of that name are rebuilt
 * against the new reference. Apply sets RequireUpdate to true each time it runs, whatever version
 * was referenced before.
 */
using System;
using System.Linq;
using APIUpdater.Framework.Util;
using AssemblyUpdater.Core;
using JetBrains.Annotations;
using Mono.Cecil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    [UsedImplicitly]
    public class UpdateAssemblyReference : Visitor, IAssemblyUpdaterStep
    {
        /// <summary>
        /// Built once and used both as the module's new reference and as the scope of every rebuilt
        /// type reference.
        /// </summary>
        private readonly AssemblyNameReference newVersion;

        public UpdateAssemblyReference(string assemblyName, Version version)
        {
            newVersion = new AssemblyNameReference(assemblyName, version);
        }

        public void Apply(AssemblyUpdaterContext context)
        {
            // Update assembly reference
            var assemblyReferences = context.Assembly.MainModule.AssemblyReferences;
            // Single throws unless the module references exactly one assembly of that name.
            var assemblyReference = assemblyReferences.Single(anr => anr.Name == newVersion.Name);
            assemblyReferences.Remove(assemblyReference);
            assemblyReferences.Add(newVersion);
            context.RequireUpdate = true;

            // This will update other types that reference this assembly
            context.Assembly.Accept(this);
        }

        protected override void Visit(TypeReference typeReference, Context context)
        {
            base.Visit(typeReference, context);

            var assemblyNameReference = typeReference.Scope as AssemblyNameReference;
            if (assemblyNameReference == null)
                return;

            // References to other assemblies, and those already at the new version, are left
            // alone.
            if (assemblyNameReference.Name != newVersion.Name || assemblyNameReference.Version == newVersion.Version)
                return;

            switch (context.Role)
            {
                case Role.BaseType:
                    var typeDefinition = context.Data as TypeDefinition;
                    typeDefinition.BaseType = new TypeReference(typeReference.Namespace, typeReference.Name, typeDefinition.Module, newVersion);
                    break;

                case Role.Declaring:
                    var memberReference = context.Data as MemberReference;
                    memberReference.DeclaringType = new TypeReference(typeReference.Namespace, typeReference.Name, memberReference.Module, newVersion);
                    break;
                // Internal call roles need no change; any role without a case throws and ends the
                // visit.
                case Role.ICall:
                    break;

                default:
                    throw new NotSupportedException($"Role: {context.Role} Data: {context.Data}");
            }
        }
    }
}
