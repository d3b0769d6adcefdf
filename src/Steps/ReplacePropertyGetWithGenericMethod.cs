/*
 * Rewrites a call's operand when the called method matches a configured rule's source. It resolves
 * the rule's target declaring type, instantiates the matching generic method with the rule's type
 * arguments, imports it, and swaps it into the instruction. A resolution failure is logged and
 * sets Cancel on the shared updateContext. A null list of type arguments leaves the call as it is.
 * Subclasses choose the rules, how the type arguments are found and how the instruction is
 * rewritten.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    /// <summary>
    /// Replaces a call of a property's getter with a call, on the same receiver, of a generic
    /// method instantiated with the type arguments that the rule names.
    /// </summary>
    public class ReplacePropertyGetWithGenericMethod : AssemblyUpdaterStepBase
    {
        protected virtual IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates
        {
            get { return updateContext.Configuration.PropertyGetsToGenericMethods; }
        }

        protected override void Visit(MethodReference methodReference, Context context)
        {
            // Only a reference reached as an instruction operand has the instruction as its
            // context Data; others, such as attribute constructors, are skipped.
            var inst = context.Data as Instruction;
            if (inst == null)
                return;

            var other = methodReference.AsReferenceSpec();
            // SingleOrDefault throws if two configured rules match one reference, so rules must
            // not overlap.
            var replacement = ConfiguredUpdates.SingleOrDefault(c => c.Source.Matches(other));
            if (replacement == null)
                return;

            var targetType = ResolvedTargetType(replacement, methodReference);
            // A null target type also ends at the null check below.
            var typeArguments = targetType != null ? TypeArgumentsFor(replacement, targetType, inst, context) : null;
            if (typeArguments == null)
                return;

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                // Single throws unless exactly one method of the target type matches the rule's
                // target.
                var genericMethod = targetType.Methods.Single(m => replacement.Target.Matches(m.AsReferenceSpec()));
                // The generic method and each type argument come from another module, so they are
                // imported into the updated module before use.
                var instance = new GenericInstanceMethod(updateContext.Assembly.MainModule.ImportReference(genericMethod));
                foreach (var typeArgument in typeArguments)
                    instance.GenericArguments.Add(updateContext.Assembly.MainModule.ImportReference(typeArgument));

                Replace(inst, instance);
                updateContext.Listener.Log(LogLevel.Info, "Member reference to '{0}' replaced with '{1}' in '{2}'.", methodReference.FullName, instance.FullName, context.ReferenceSiteDetails());
            }, replacement.ForceUpdateRound);
        }

        /// <summary>
        /// The types to instantiate the generic method with, or null to leave the call as it is.
        /// </summary>
        protected virtual IEnumerable<TypeReference> TypeArgumentsFor(MemberReferenceReplacementConfig replacement, TypeDefinition targetType, Instruction inst, Context context)
        {
            var typeArguments = replacement.Target.GenericArguments.Select(name => ResolvedType(ReferenceParser.ParseType(name), targetType.Module)).ToList();
            // One unresolved name makes the whole list null, so no partial instantiation is built;
            // the error is already logged.
            return typeArguments.Contains(null) ? null : typeArguments;
        }

        protected virtual void Replace(Instruction inst, MethodReference genericInstance)
        {
            inst.Operand = genericInstance;
        }

        private TypeDefinition ResolvedTargetType(MemberReferenceReplacementConfig replacement, MethodReference original)
        {
            // The scope is found from the rule's declaring type and the original reference's
            // scope; with no scope, the call stays as it is.
            var scope = ResolveResolvingScope(replacement.Target.DeclaringType, original.DeclaringType.Scope);
            return scope != null ? ResolvedType(replacement.Target.DeclaringType, scope) : null;
        }

        private TypeDefinition ResolvedType(TypeReferenceSpec spec, IMetadataScope scope)
        {
            var resolved = spec.AsTypeReference(updateContext.Assembly.MainModule, scope).Resolve();
            if (resolved == null)
            {
                updateContext.Listener.Log(LogLevel.Error, "Failed to resolve type '{0}' referenced in configuration.", spec);
                // Cancel is set on the shared updateContext, and null is still returned so that
                // the caller skips the rule.
                updateContext.Cancel = true;
            }

            return resolved;
        }
    }
}
