using System;
using AssemblyUpdater.Core;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    /// <summary>
    /// Base class for steps used to update an assembly.
    /// </summary>
    public class AssemblyUpdaterStepBase : Visitor, IAssemblyUpdaterStep
    {
        protected AssemblyUpdaterContext updateContext;

        /// <summary>
        /// Implements the step's behaviour.
        /// </summary>
        /// <param name="context">
        /// The step's context.
        /// </param>
        public virtual void Apply(AssemblyUpdaterContext context)
        {
            updateContext = context;
            updateContext.Assembly.Accept(this);
        }

        /// <summary>
        /// Records that an update is needed in both modes; in verify mode the action is skipped and
        /// the run is cancelled instead.
        /// </summary>
        protected void ApplyUpdateIfNotInVerifyMode(Action action, bool requiresAnotherPass = false)
        {
            updateContext.RequireUpdate = true;
            if (updateContext.Mode == UpdaterMode.Apply)
            {
                action();
                // Set only after the action ran; a later call with false leaves a request made by
                // an earlier one in place.
                updateContext.RequiresAnotherPass |= requiresAnotherPass;
            }
            else
            {
                updateContext.Cancel = true;
            }
        }

        /// <summary>
        /// Picks the scope used to resolve a configured type: the caller's scope unless the spec
        /// names a concrete defining assembly.
        /// </summary>
        protected IMetadataScope ResolveResolvingScope(TypeReferenceSpec target, IMetadataScope sourceScope)
        {
            if (!target.HasDefiningAssembly || target.IsWildcard(TypeReferenceSpec.TypeSubcomponent.AssemblyDefinition))
                return sourceScope;
            var assemblyDefinition = updateContext.Assembly.MainModule.AssemblyResolver.Resolve(AssemblyNameReference.Parse(target.DefiningAssembly));
            if (assemblyDefinition == null)
            {
                updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Error, "Could not resolve assembly '{0}' referenced in configuration: {1}", target.DefiningAssembly, target);
                updateContext.Cancel = true;
                // Null tells the caller resolution failed; Cancel is already set so the run stops.
                return null;
            }
            return assemblyDefinition.MainModule;
        }

        protected TypeSystem TypeSystem
        {
            get { return updateContext.Assembly.MainModule.TypeSystem; }
        }
    }
}
