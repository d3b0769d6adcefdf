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
    /// Replaces a call that names a type in a string literal, such as AddComponent("Rigidbody"),
    /// with a call of the generic method instantiated with that type, AddComponent&lt;Rigidbody&gt;().
    /// A call whose string is not such a literal is left as it is.
    /// </summary>
    public class StringBasedMethodReplacer : ReplacePropertyGetWithGenericMethod
    {
        protected override IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates
        {
            get { return updateContext.Configuration.StringBasedMethodReplacements; }
        }

        /// <summary>
        /// The type that the literal loaded just before the call names, looked up in the updated
        /// assembly and in the API's.
        /// </summary>
        protected override IEnumerable<TypeReference> TypeArgumentsFor(MemberReferenceReplacementConfig replacement, TypeDefinition targetType, Instruction inst, Context context)
        {
            var literal = inst.Previous != null && inst.Previous.OpCode == OpCodes.Ldstr ? (string) inst.Previous.Operand : null;
            var type = updateContext.Assembly.MainModule.GetTypes().Concat(targetType.Module.GetTypes()).FirstOrDefault(t => t.FullName == literal || t.Name == literal);
            if (type == null)
            {
                updateContext.Listener.Log(LogLevel.Warning, "Call to '{0}' left as it is in '{1}': its argument is not a literal naming a type.", inst.Operand, context.ReferenceSiteDetails());
                return null;
            }

            return new[] { type };
        }

        protected override void Replace(Instruction inst, MethodReference genericInstance)
        {
            // The literal is no longer passed; a nop in its place keeps a branch to it valid.
            inst.Previous.OpCode = OpCodes.Nop;
            inst.Previous.Operand = null;
            base.Replace(inst, genericInstance);
        }
    }
}
