/*
 * Table of IL opcodes that convert a primitive numeric value already on the evaluation stack into
 * another primitive type. Entries are keyed by destination type and then by source type.
 * MapConversion looks up a pair and returns its opcode sequence, or throws when the pair is
 * absent.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil.Cil;

namespace AssemblyUpdater.Steps
{
    class IntegralTypeConversions
    {
        /// <summary>
        /// Opcode sequence for one conversion, emitted in order; an empty sequence means the stack
        /// value already fits the destination.
        /// </summary>
        internal class Conversion
        {
            public Conversion(params OpCode[] opcodes)
            {
                OpCodes = opcodes;
            }
         
            public IEnumerable<OpCode> OpCodes { get; private set; }

            public static Conversion NotRequired = new Conversion();

            /// <summary>
            /// These implicit operators let table entries be written as a single opcode or as an
            /// opcode array.
            /// </summary>
            public static implicit operator Conversion(OpCode opcode)
            {
                return new Conversion(opcode);
            }

            public static implicit operator Conversion(OpCode[] opcodes)
            {
                return new Conversion(opcodes);
            }
        }

        /// <summary>
        /// Types narrower than 32 bits live on the evaluation stack as int32, so Int16 to Int32
        /// needs no opcode. Unsigned sources zero-extend with Conv_U8, so UInt32 4294967295 stays
        /// 4294967295 in an Int64, while signed ones sign-extend with Conv_I8. Floats from UInt32
        /// or UInt64 first pass Conv_R_Un, so 4294967295 becomes about 4.29e9 rather than -1.
        /// Conv_I1 turns Byte 200 into SByte -56, and Conv_U1 turns SByte -1 into Byte 255.
        /// </summary>
        private static IDictionary<Type, IDictionary<Type, Conversion>> conversions = new Dictionary<Type, IDictionary<Type, Conversion>> 
        {
            { 
                typeof(SByte), new Dictionary<Type, Conversion> 
                { 
                    { typeof(Byte), OpCodes.Conv_I1 } 
                } 
            },
            { 
                typeof(Int16), new Dictionary<Type, Conversion> 
                { 
                    { typeof(SByte), Conversion.NotRequired },
                    { typeof(Byte), Conversion.NotRequired } 
                } 
            },
            { 
                typeof(Int32), new Dictionary<Type, Conversion> 
                {   
                    { typeof(SByte), Conversion.NotRequired },
                    { typeof(Int16), Conversion.NotRequired },
                    { typeof(Byte), Conversion.NotRequired },
                    { typeof(UInt16), Conversion.NotRequired }
                } 
            },
            { 
                typeof(Int64), new Dictionary<Type, Conversion> 
                {   
                    { typeof(SByte), OpCodes.Conv_I8 },
                    { typeof(Int16), OpCodes.Conv_I8 },
                    { typeof(Int32), OpCodes.Conv_I8 },
                    { typeof(Byte), OpCodes.Conv_U8 },
                    { typeof(UInt16), OpCodes.Conv_U8 },
                    { typeof(UInt32), OpCodes.Conv_U8 }
                } 
            },
            { 
                typeof(Single), new Dictionary<Type, Conversion>
                {   
                    { typeof(SByte), OpCodes.Conv_R4 },
                    { typeof(Int16), OpCodes.Conv_R4 },
                    { typeof(Int32), OpCodes.Conv_R4 },
                    { typeof(Int64), OpCodes.Conv_R4 },
                    { typeof(Byte), OpCodes.Conv_R4 },
                    { typeof(UInt16), OpCodes.Conv_R4 },
                    { typeof(UInt32), new [] { OpCodes.Conv_R_Un, OpCodes.Conv_R4 } },
                    { typeof(UInt64), new [] { OpCodes.Conv_R_Un, OpCodes.Conv_R4 } }
                } 
            },
            { 
                typeof(Double), new Dictionary<Type, Conversion>
                {   
                    { typeof(SByte), OpCodes.Conv_R8 },
                    { typeof(Int16), OpCodes.Conv_R8 },
                    { typeof(Int32), OpCodes.Conv_R8 },
                    { typeof(Int64), OpCodes.Conv_R8 },
                    { typeof(Byte), OpCodes.Conv_R8 },
                    { typeof(UInt16), OpCodes.Conv_R8 },
                    { typeof(UInt32), new [] { OpCodes.Conv_R_Un, OpCodes.Conv_R8 } },
                    { typeof(UInt64), new [] { OpCodes.Conv_R_Un, OpCodes.Conv_R8 } }
                } 
            },
            {
                typeof(Byte), new Dictionary<Type, Conversion> 
                {
                    { typeof(SByte), OpCodes.Conv_U1 }
                }
            },
            {
                typeof(UInt16), new Dictionary<Type, Conversion> 
                {
                    { typeof(SByte), OpCodes.Conv_U2 },
                    { typeof(Byte), Conversion.NotRequired }
                }
            },
            {
                typeof(UInt32), new Dictionary<Type, Conversion>
                {
                    { typeof(SByte), Conversion.NotRequired },
                    { typeof(Int16), Conversion.NotRequired },
                    { typeof(Byte), Conversion.NotRequired },
                    { typeof(UInt16), Conversion.NotRequired }
                }
            },
            {
                typeof(UInt64), new Dictionary<Type, Conversion>
                {
                    { typeof(SByte), OpCodes.Conv_I8 },
                    { typeof(Int16), OpCodes.Conv_I8 },
                    { typeof(Int32), OpCodes.Conv_I8 },
                    { typeof(Byte), OpCodes.Conv_U8 },
                    { typeof(UInt16), OpCodes.Conv_U8 },
                    { typeof(UInt32), OpCodes.Conv_U8 }
                }
            }
        };

        /// <summary>
        /// Returns the opcodes that turn a value of type from into type to.
        /// </summary>
        public static IEnumerable<OpCode> MapConversion(Type from, Type to)
        {
            // An identical pair yields null rather than an empty sequence.
            if (from == to)
                return null;

            // Any pair not in the table throws InvalidOperationException naming both types; for
            // example, every conversion into SByte except from Byte throws.
            if (!conversions.ContainsKey(to) || !conversions[to].ContainsKey(from))
            {
                throw new InvalidOperationException(string.Format("No valid conversion available from type {0} to {1}", from.Name, to.Name));
            }
            return conversions[to][from].OpCodes;
        }
    }
}
