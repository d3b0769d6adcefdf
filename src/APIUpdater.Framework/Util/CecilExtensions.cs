/*
 * Converts Cecil type and member references into rule specs and back, and gives the helpers the
 * updater uses when it rewrites references. The AsReferenceSpec overloads record the declaring
 * type's assembly, the names and the element type, and name generic parameters by position so that
 * specs taken from different modules compare equal. AsTypeReference rebuilds a reference in a
 * given scope and prefers the module's core types. The clone methods rebuild a method reference
 * with a new name or return type and keep its signature.
 */
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace APIUpdater.Framework.Util
{
    public static class CecilExtensions
    {
        private static readonly string[] AccessorPrefixes = { "get_", "set_", "add_", "remove_" };

        public static TypeReferenceSpec AsReferenceSpec(this TypeReference type)
        {
            // A generic parameter has no assembly or namespace; its name "!n" or "!!n" matches
            // that position in any declaration.
            if (type.IsGenericParameter)
                return new TypeReferenceSpec(null, null, SpecName(type));
            // Only the array mark is recorded, on top of the element type's spec.
            if (type.IsArray)
                return ((ArrayType) type).ElementType.AsReferenceSpec().MakeArray();

            // A type defined in this module takes its assembly's name. A reference into another
            // assembly takes its scope's name.
            var module = type.Scope as ModuleDefinition;
            var assembly = module != null ? module.Assembly.Name.Name : type.Scope.Name;
            return new TypeReferenceSpec(assembly, type.Namespace, type.Name)
            {
                DeclaringType = type.DeclaringType != null ? type.DeclaringType.AsReferenceSpec() : null
            };
        }

        public static MemberReferenceSpec AsReferenceSpec(this MethodReference method, ReferenceParserOptions options = ReferenceParserOptions.Default)
        {
            // A generic instance is reduced to its element method, so a call of Foo<int> reads as
            // Foo with its generic parameters.
            method = method.GetElementMethod();
            var declaringType = method.DeclaringType.AsReferenceSpec();
            var returnType = method.ReturnType.AsReferenceSpec();
            // Example: with the default options, get_Speed reads as a non-method member named
            // Speed with the getter's return type, so it matches a property rule for Speed. A
            // setter reads the same way, with a void element type.
            if (options == ReferenceParserOptions.AccessorAsProperty && (method.Name.StartsWith("get_") || method.Name.StartsWith("set_")))
                return new MemberReferenceSpec(declaringType, method.Name.Substring(4), returnType, false);

            // Example: a parameter typed with a generic method's first parameter reads as "!!0";
            // other parameters read as full names.
            return new MemberReferenceSpec(declaringType, method.Name, returnType, true, method.Parameters.Select(p => SpecName(p.ParameterType)).ToArray())
            {
                GenericArguments = method.GenericParameters.Select(SpecName).ToList()
            };
        }

        public static MemberReferenceSpec AsReferenceSpec(this FieldReference field)
        {
            return new MemberReferenceSpec(field.DeclaringType.AsReferenceSpec(), field.Name, field.FieldType.AsReferenceSpec(), false);
        }

        public static MemberReferenceSpec AsReferenceSpec(this PropertyReference property)
        {
            return new MemberReferenceSpec(property.DeclaringType.AsReferenceSpec(), property.Name, property.PropertyType.AsReferenceSpec(), false);
        }

        public static MemberReferenceSpec AsReferenceSpec(this EventReference eventReference)
        {
            return new MemberReferenceSpec(eventReference.DeclaringType.AsReferenceSpec(), eventReference.Name, eventReference.EventType.AsReferenceSpec(), false);
        }

        /// <summary>
        /// A reference to the type in the given scope; a core type such as System.Int32 comes from
        /// the module's own core library instead. The array mark is left to the caller.
        /// </summary>
        public static TypeReference AsTypeReference(this TypeReferenceSpec spec, ModuleDefinition module, IMetadataScope scope)
        {
            // Core types come first, so System.Int32 resolves to the module's own core-library
            // reference and not to a new reference in scope.
            var coreType = CoreType(module, spec);
            if (coreType != null)
                return coreType;

            // A nested type gets an empty namespace, and its declaring chain is built in the same
            // scope, as Cecil names nested types.
            return new TypeReference(spec.HasDeclaringType ? string.Empty : spec.Namespace, spec.EntityName, module, scope)
            {
                DeclaringType = spec.HasDeclaringType ? spec.DeclaringType.AsTypeReference(module, scope) : null
            };
        }

        internal static TypeReference CoreType(ModuleDefinition module, TypeReferenceSpec spec)
        {
            // Only top-level System types are candidates. The name is then looked up as a property
            // of Cecil's TypeSystem: "Int32" gives TypeSystem.Int32, and a name with no such
            // property gives null.
            if (spec.Namespace != "System" || spec.HasDeclaringType)
                return null;
            var property = typeof(TypeSystem).GetProperty(spec.EntityName);
            return property != null ? property.GetValue(module.TypeSystem) as TypeReference : null;
        }

        /// <summary>
        /// Keeps the prefix of a property or event accessor: get_Old renamed to New gives get_New.
        /// </summary>
        public static string FixMethodName(this MethodReference method, string newName)
        {
            // Example: get_Old renamed to "Speed" gives "get_Speed", and renamed to "get_Speed" it
            // stays so. A method with no accessor prefix takes the new name as it is.
            var prefix = AccessorPrefixes.FirstOrDefault(p => method.Name.StartsWith(p));
            return prefix == null || newName.StartsWith(prefix) ? newName : prefix + newName;
        }

        public static MethodReference Clone(this MethodReference method)
        {
            return Copy(method, method.Name, method.ReturnType);
        }

        public static MethodReference CloneWithName(this MethodReference method, string name)
        {
            return Copy(method, name, method.ReturnType);
        }

        public static MethodReference CloneWithReturnType(this MethodReference method, TypeReference returnType)
        {
            return Copy(method, method.Name, returnType);
        }

        public static bool IsExtensionMethod(this MethodDefinition method)
        {
            // The attribute is compared by full name, so the copy in any core library counts.
            return method.IsStatic && method.CustomAttributes.Any(a => a.AttributeType.FullName == "System.Runtime.CompilerServices.ExtensionAttribute");
        }

        public static bool IsEventAddMethod(this MethodReference method)
        {
            return method.Name.StartsWith("add_");
        }

        public static string HumanReadableName(this IGenericParameterProvider owner)
        {
            // Types and methods, Cecil's generic parameter providers, are both member references,
            // so the cast gives their full name.
            return ((MemberReference) owner).FullName;
        }

        /// <summary>
        /// The member that holds the site, with the instruction when the site is in a method body.
        /// </summary>
        public static string ReferenceSiteDetails(this Context context)
        {
            Instruction instruction = null;
            // Walks from the site up through its parents, keeps the nearest instruction, and stops
            // at the first member definition.
            for (var site = context; site != null; site = site.Parent)
            {
                instruction = instruction ?? site.Data as Instruction;
                var member = site.Data as IMemberDefinition;
                if (member != null)
                    return instruction != null ? string.Format("{0} ({1})", member.FullName, instruction) : member.FullName;
            }

            // No member definition on the chain gives empty text.
            return string.Empty;
        }

        /// <summary>
        /// A symbol reader when symbols (.pdb or .mdb) sit beside the assembly, else none.
        /// </summary>
        public static ISymbolReaderProvider SymbolReaderProviderFor(string assemblyPath)
        {
            // ".pdb" replaces the extension, while ".mdb" is appended, as in "Game.dll.mdb".
            var symbols = new[] { Path.ChangeExtension(assemblyPath, ".pdb"), assemblyPath + ".mdb" };
            // Passing false means the reader does not throw when it finds no symbols.
            return symbols.Any(File.Exists) ? new DefaultSymbolReaderProvider(false) : null;
        }

        // A generic parameter is named by its position, as a reference to it from another module names it.
        private static string SpecName(TypeReference type)
        {
            var genericParameter = type as GenericParameter;
            if (genericParameter == null)
                return type.FullName;
            // Example: a generic method's second parameter gives "!!1", and a generic type's first
            // gives "!0".
            return (genericParameter.Type == GenericParameterType.Method ? "!!" : "!") + genericParameter.Position;
        }

        private static MethodReference Copy(MethodReference method, string name, TypeReference returnType)
        {
            // The copy keeps the declaring type, the this-flags and the calling convention. Its
            // generic parameters are new ones owned by the copy, and each parameter is a new
            // definition with the same name, attributes and type.
            var copy = new MethodReference(name, returnType, method.DeclaringType)
            {
                HasThis = method.HasThis,
                ExplicitThis = method.ExplicitThis,
                CallingConvention = method.CallingConvention
            };
            foreach (var genericParameter in method.GenericParameters)
                copy.GenericParameters.Add(new GenericParameter(genericParameter.Name, copy));
            foreach (var parameter in method.Parameters)
                copy.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, parameter.ParameterType));
            return copy;
        }
    }
}
