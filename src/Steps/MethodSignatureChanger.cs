/*
 * Rewrites calls to configured methods so they target the overload without some parameters, and
 * drops the matching arguments from the evaluation stack. Visit picks the one configuration that
 * matches a call operand and queues a post-processing action. That action clones the reference,
 * removes the parameters, stores every argument into new locals, reloads only the kept ones and
 * swaps the operand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    internal class MethodSignatureChanger : PostProcessAssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            if (context.Role != Role.CallOperand) return;
            var candidate = methodReference.AsReferenceSpec();
            // SingleOrDefault throws if more than one configured change matches the same
            // reference.
            var config = updateContext.Configuration.MethodSignatureChanges.SingleOrDefault(c => c.Source.Matches(candidate));
            if (config == null)
                return;
            var ilCall = (Instruction)context.Data;
            if (ilCall.OpCode.Code != Code.Call && ilCall.OpCode.Code != Code.Calli && ilCall.OpCode.Code != Code.Callvirt) return;
            ApplyUpdateIfNotInVerifyMode(() => PostProcessors.Add(() =>
            {
                var newMethodRef = methodReference.Clone();
                // Removing the highest index first keeps the lower indices valid: removals {0,2}
                // on (a,b,c) remove c, then a.
                var removalsOrdered = config.Removals.OrderBy(i => i).Reverse().ToList();
                foreach (var i in removalsOrdered)
                {
                    newMethodRef.Parameters.RemoveAt(i);
                }
                var methodBody = ((MethodDefinition)context.Parent.Data).Body;
                var il = methodBody.GetILProcessor();
                var kept = new List<VariableDefinition>();
                // Arguments sit on the stack with the last on top, so they are stored from the
                // last parameter down. For (a,b,c) with removal 1, kept ends as [c,a] and is
                // reloaded reversed as a, c; Remove also uses up each removal index once.
                for (var i = methodReference.Parameters.Count-1; i >= 0; i--)
                {
                    var varDef = new VariableDefinition(methodReference.Parameters[i].ParameterType);
                    methodBody.Variables.Add(varDef);
                    il.InsertBefore(ilCall, il.Create(OpCodes.Stloc, varDef));
                    if (!removalsOrdered.Remove(i))
                    {
                        kept.Add(varDef);
                    }
                }
                foreach (var varDef in kept.AsEnumerable().Reverse())
                {
                    il.InsertBefore(ilCall, il.Create(OpCodes.Ldloc, varDef));
                }
                var resolved = newMethodRef.Resolve();
                if (resolved == null)
                {
                    throw new Exception(string.Format("Failed to resolve method after removing arguments. Original: {0}, Updated: {1}", methodReference, newMethodRef));
                }
                ilCall.Operand = newMethodRef;
            }));
        }
    }
}
