/*
 * After a call whose return type was changed, inserts IL conversions that turn the new return
 * value back into the method's original primitive type.
 */
using AssemblyUpdater.Core;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AssemblyUpdater.Steps
{
    public class ImplicitNumericConversionUpdater
    {
        public static bool InjectConversionsIfRequired(AssemblyUpdaterContext context, MethodBody caller, IUpdateStepConfig config, Instruction inst, MethodReference originalMethod, string targetType)
        {
            if (originalMethod.ReturnType.Equals(context.Assembly.MainModule.TypeSystem.Void) || originalMethod.ReturnType.IsGenericParameter)
                return false;


            // Only primitive value types can be converted; any other return type logs an error and
            // cancels the update.
            if (!originalMethod.ReturnType.IsValueType || !originalMethod.ReturnType.IsPrimitive)
            {
                context.Listener.Log(APIUpdater.Framework.Log.LogLevel.Error, "Member type change not supported: {0} in {1} IL offset {2} in assembly {3}",
                    config,
                    caller.Method.FullName,
                    inst.Offset,
                    context.Assembly);
                context.Cancel = true;
                return false;
            }

            // The new type is the source and the original the destination: a method that returned
            // Int64 and now returns Int32 gets Conv_I8 after the call.
            var conversions = IntegralTypeConversions.MapConversion(System.Type.GetType(targetType), System.Type.GetType(originalMethod.ReturnType.FullName));

            var processor = caller.GetILProcessor();
            var insert = inst;
            foreach (var conversion in conversions)
            {
                var inserted = Instruction.Create(conversion);
                // Each opcode goes after the previous one, keeping the table's order, such as
                // Conv_R_Un before Conv_R4.
                processor.InsertAfter(insert, inserted);
                insert = inserted;
            }
            return true;
        }
    }
}
