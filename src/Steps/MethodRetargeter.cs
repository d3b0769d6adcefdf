using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using OpCodes=Mono.Cecil.Cil.OpCodes;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    /// <summary>
    /// Redirects a configured instance call to an instance method of its first argument, which
    /// takes the old receiver as its first argument.
    /// </summary>
    public class MethodRetargeter : MemberReferenceReplacer
    {
        protected override IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates
        {
            get { return updateContext.Configuration.MethodRetargets; }
        }

        protected override void ApplyReplacement(MethodReference methodReference, MemberReferenceReplacementConfig configuredReplacement, Context context, MethodReference replacement, Instruction inst)
        {
            // Deferred to post-processing so IL is not inserted while the visitor is still walking
            // the same method body.
            PostProcessors.Add(() =>
            {
                var methodBody = MethodBodyFrom(context);
                var methodDefinition = replacement.Resolve();
                // Only an instance call retargeted to an instance method is rewritten; otherwise the
                // operand is left untouched.
                if (!methodReference.HasThis || methodDefinition.IsStatic)
                    return;

                var il = methodBody.GetILProcessor();
                // Parameters are popped last-first, so index 0 holds the last parameter and the
                // last index the first one.
                var argumentsOnStack = PopArgumentsFromStack(methodReference, inst, il);
                var callTarget = PopCallTargetReferenceFromStack(methodReference, inst, il);

                // Reloads the first parameter as the new receiver, then the old receiver, then the
                // remaining parameters in order.
                il.InsertBefore(inst, il.Create(OpCodes.Ldloc, argumentsOnStack.Last()));
                il.InsertBefore(inst, il.Create(OpCodes.Ldloc, callTarget));
                foreach (var argument in argumentsOnStack.Take(argumentsOnStack.Count - 1).Reverse())
                    il.InsertBefore(inst, il.Create(OpCodes.Ldloc, argument));

                // The replacement may live in another module, so it is imported before becoming
                // the call operand.
                inst.Operand = updateContext.Assembly.MainModule.ImportReference(replacement);
                updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Member reference to '{0}' replaced with '{1}' in method '{2}'.", methodReference.FullName, methodDefinition.FullName, methodBody.Method.FullName);
            });
        }

        static VariableDefinition PopCallTargetReferenceFromStack(MethodReference methodReference, Instruction inst, ILProcessor il)
        {
            return PopFromStackStoringInLocalVar(methodReference.DeclaringType, inst, il, "newTarget");
        }

        static List<VariableDefinition> PopArgumentsFromStack(MethodReference methodReference, Instruction inst, ILProcessor il)
        {
            var list = new List<VariableDefinition>();
            // Reversed because the last argument sits on top of the evaluation stack.
            foreach (var arg in methodReference.Parameters.Reverse())
            {
                var newArg = PopFromStackStoringInLocalVar(arg.ParameterType, inst, il);
                list.Add(newArg);
            }
            return list;
        }

        /// <summary>
        /// Each call adds a new local and a stloc before the call, leaving the value off the stack;
        /// varName is not used.
        /// </summary>
        static VariableDefinition PopFromStackStoringInLocalVar(TypeReference variableType, Instruction insertionPoint, ILProcessor il, string varName = null)
        {
            var def = new VariableDefinition(variableType);
            il.Body.Variables.Add(def);
            il.InsertBefore(insertionPoint, il.Create(OpCodes.Stloc, def));
            return def;
        }
    }
}
