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
        /// <summary>
        /// Removes calls to dropped members while keeping the stack balanced by storing each popped
        /// argument into a fresh local.
        /// </summary>
        protected override void Visit(MethodReference methodReference, Context context)
        {
            var other = methodReference.AsReferenceSpec(ReferenceParserOptions.None);

            // Matching uses ReferenceParserOptions.None, unlike the type change step.
            var config = updateContext.Configuration.MemberReferencesToRemove.SingleOrDefault(c => c.Source.Matches(other));

            if (config == null)
            {
                return;
            }

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var inst = context.Data as Instruction;
                var methodDefinition = (MethodDefinition)context.Parent.Data;
                var methodBody = methodDefinition.Body;
                var ilProcessor = methodBody.GetILProcessor();

                PostProcessors.Add(() =>
                {
                    // Arguments sit on the stack last parameter on top, so locals are stored in
                    // reverse parameter order.
                    foreach (var param in methodReference.Parameters.Reverse())
                    {
                        var newVar = new VariableDefinition(param.ParameterType);
                        methodBody.Variables.Add(newVar);
                        var inserted = Instruction.Create(OpCodes.Stloc, newVar);
                        ilProcessor.InsertBefore(inst, inserted);
                    }

                    // Static calls have no receiver, so the call is simply removed once its
                    // arguments are stored.
                    if (!methodReference.HasThis)
                    {
                        ilProcessor.Remove(inst);
                    }
                    else
                    {
                        // Instance calls also pop the receiver; the call is replaced by a store of
                        // it, which keeps branches that target the call valid.
                        var thisVar = new VariableDefinition(methodReference.DeclaringType);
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
