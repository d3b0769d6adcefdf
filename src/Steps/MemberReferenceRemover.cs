/*
 * Removes calls to methods listed in the configuration while keeping the evaluation stack
 * balanced. The arguments, and for instance calls the receiver, are popped into new locals. A
 * non-void result is replaced by the default value of its return type. The IL edit is queued as a
 * post-processing action rather than made during the visit.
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
    internal class MemberReferenceRemover : PostProcessAssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            var other = methodReference.AsReferenceSpec(ReferenceParserOptions.None);

            var config = updateContext.Configuration.MemberReferencesToRemove.SingleOrDefault(c => c.Source.Matches(other));

            // Only a call is removed; any other use, such as a delegate's ldftn, is left as it is.
            var inst = context.Data as Instruction;
            if (config == null || inst == null || (inst.OpCode != OpCodes.Call && inst.OpCode != OpCodes.Callvirt))
            {
                return;
            }

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var methodDefinition = (MethodDefinition)context.Parent.Data;
                var methodBody = methodDefinition.Body;
                var ilProcessor = methodBody.GetILProcessor();

                PostProcessors.Add(() =>
                {
                    // A call's result is replaced by its type's default, loaded from a new local.
                    if (methodReference.ReturnType.MetadataType != MetadataType.Void)
                    {
                        var resultVar = new VariableDefinition(methodReference.ReturnType);
                        methodBody.Variables.Add(resultVar);
                        // With InitLocals set, the new local starts zeroed, so the ldloc after the
                        // call pushes 0, null or an all-zero struct.
                        methodBody.InitLocals = true;
                        // This runs while inst is still in the body, since it serves as the anchor
                        // for the insertion.
                        ilProcessor.InsertAfter(inst, Instruction.Create(OpCodes.Ldloc, resultVar));
                    }

                    // Parameters go in reverse because the last argument is on top of the stack:
                    // for Foo(int a, string b) the inserted code is stloc b then stloc a, both
                    // ahead of the call.
                    foreach (var param in methodReference.Parameters.Reverse())
                    {
                        var newVar = new VariableDefinition(param.ParameterType);
                        methodBody.Variables.Add(newVar);
                        var inserted = Instruction.Create(OpCodes.Stloc, newVar);
                        ilProcessor.InsertBefore(inst, inserted);
                    }

                    // A static call has no receiver to pop, so once its arguments are stored the
                    // call itself is simply removed.
                    if (!methodReference.HasThis)
                    {
                        ilProcessor.Remove(inst);
                    }
                    else
                    {
                        // Instance calls also pop the receiver (a managed pointer for a value type);
                        // the call is replaced by a store of it, which keeps branches that target the
                        // call valid.
                        var declaringType = methodReference.DeclaringType;
                        var thisVar = new VariableDefinition(declaringType.IsValueType ? new ByReferenceType(declaringType) : declaringType);
                        methodBody.Variables.Add(thisVar);
                        var replaced = Instruction.Create(OpCodes.Stloc, thisVar);
                        ilProcessor.Replace(inst, replaced);

                        updateContext.Listener.Log(
                            APIUpdater.Framework.Log.LogLevel.Debug, 
                            "Reference to member {0} removed from method {1}.", 
                            methodReference.FullName,
                            methodDefinition.FullName);
                    }
                });
            },
            config.ForceUpdateRound);
        }
    }
}
