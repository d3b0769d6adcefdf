/*
 * Retargets calls to methods whose return type the configuration lists as implicitly convertible.
 * The call's operand is swapped for a copy of the method reference with the new return type. A
 * post-processing action is queued that inserts conversions back to the old type after the call.
 * Setter calls on a matching member are not rewritten; they only produce an error log.
 */
using System.Linq;
using AssemblyUpdater.Core;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;
using APIUpdater.Framework.Util;

namespace AssemblyUpdater.Steps
{
    /// <summary>
    /// Updates types of return values from methods.
    /// </summary>
    public class ImplicitlyConvertibleMemberTypeChange : PostProcessAssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            base.Visit(methodReference, context);
            var inst = context.Data as Instruction;
            // Only call instructions are rewritten; a method reference reached from any other
            // instruction, or from no instruction, is logged at Trace and skipped.
            if (inst == null || (inst.OpCode != OpCodes.Call && inst.OpCode != OpCodes.Callvirt && inst.OpCode != OpCodes.Calli))
            {
                updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Trace, "Reference to method {0} ignored in {1} (not a callsite)", methodReference.FullName, context.Data);
                return;
            }

            var other = methodReference.AsReferenceSpec();

            // SingleOrDefault throws if more than one configuration entry matches the same
            // reference.
            var config = updateContext.Configuration.ImplicitlyConvertibleMemberTypesToChange
                                      .SingleOrDefault(c => c.Source.Matches(other));

            if (config == null)
            {
                LogIfPropertySetterForUpdatedProperty(methodReference, context, other, inst);
                return;
            }

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                // The target type is imported into the main module so the cloned reference is
                // usable in the assembly being updated.
                inst.Operand = methodReference.CloneWithReturnType(updateContext.Assembly.MainModule.ImportReference(config.TargetType));
                // Conversions are injected later, not here; the original methodReference supplies
                // the old return type they convert back to.
                PostProcessors.Add(() => ImplicitNumericConversionUpdater.InjectConversionsIfRequired(updateContext, MethodBodyFrom(context), config, inst, methodReference, config.TargetType.FullName));
            },
            config.ForceUpdateRound);
        }

        /// <summary>
        /// helper method to print a log hint when a method is assigned to a property which type needs to change
        /// </summary>
        /// <param name="context">current context</param>
        /// <param name="other">additional information about the type of change</param>
        private void LogIfPropertySetterForUpdatedProperty(MethodReference methodReference, Context context, MemberReferenceSpec other, Instruction inst)
        {
            if (!methodReference.Name.StartsWith("set_")) return;
            // A wildcard type and no parameters let the spec match a configuration entry by
            // declaring type and member name alone.
            var setter = new MemberReferenceSpec(new TypeReferenceSpec(other.DeclaringType), other.MemberName, TypeReferenceSpec.Wildcard, false, new string[0]);
            var config = updateContext.Configuration.ImplicitlyConvertibleMemberTypesToChange
                                      .SingleOrDefault(c => c.Source.Matches(setter));
            if (config == null) return;
            updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Error,
                    "Assigment to property {0} ignored in {1} IL offset {2} in assembly {3} ({4}: {5})",
                    methodReference.FullName,
                    context.Parent.Data,
                    inst.Offset,
                    context.Parent.Parent.Parent.Data,
                    config.GetType().Name,
                    config);
        }

        private static MethodBody MethodBodyFrom(Context context)
        {
            // The instruction's parent context holds the method definition whose body contains it.
            return ((MethodDefinition)context.Parent.Data).Body;
        }
    }
}
