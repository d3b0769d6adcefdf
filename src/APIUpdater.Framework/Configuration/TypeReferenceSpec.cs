/*
 * Describes a type as a rule or a Cecil reference sees it (assembly, namespace, name, array mark
 * and chain of declaring types) and compares two such descriptions loosely. Matches lets a
 * wildcard name on either side match anything. Otherwise it needs equal names and array marks,
 * namespaces and assemblies that agree unless one side is null or "*", and matching declaring
 * types all the way up. FullyQualifiedName gives the name in Cecil's FullName form, so a spec can
 * be compared with a Cecil type's full name.
 */
namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// A type as a rule names it: "[Assembly] Namespace.Name", "Outer/Nested", "Name[]" or "*" for
    /// any type. A part left out (null) matches anything, as does the assembly "*"; a generic
    /// parameter is named by its position ("!0" for a type's, "!!0" for a method's).
    /// </summary>
    public class TypeReferenceSpec
    {
        /// <summary>
        /// The entity name or assembly that stands for any value.
        /// </summary>
        private const string Any = "*";

        public enum TypeSubcomponent
        {
            AssemblyDefinition
        }

        public TypeReferenceSpec(string definingAssembly, string @namespace, string entityName)
        {
            DefiningAssembly = definingAssembly;
            Namespace = @namespace;
            EntityName = entityName;
        }

        /// <summary>
        /// Declaring types are copied recursively, so marking the copy as an array, as MakeArray
        /// does, leaves the original and its chain unchanged.
        /// </summary>
        public TypeReferenceSpec(TypeReferenceSpec other) : this(other.DefiningAssembly, other.Namespace, other.EntityName)
        {
            IsArray = other.IsArray;
            DeclaringType = other.HasDeclaringType ? new TypeReferenceSpec(other.DeclaringType) : null;
        }

        /// <summary>
        /// A new spec on each call, whose entity name "*" makes Matches succeed against any type.
        /// </summary>
        public static TypeReferenceSpec Wildcard
        {
            get { return new TypeReferenceSpec(null, null, Any); }
        }

        public string DefiningAssembly { get; private set; }

        public bool HasDefiningAssembly
        {
            get { return !string.IsNullOrEmpty(DefiningAssembly); }
        }

        public string Namespace { get; private set; }

        public string EntityName { get; private set; }

        public TypeReferenceSpec DeclaringType { get; set; }

        public bool HasDeclaringType
        {
            get { return DeclaringType != null; }
        }

        public bool IsArray { get; private set; }

        /// <summary>
        /// The name as Cecil writes a full name: nested types after a '/', no assembly.
        /// </summary>
        public string FullyQualifiedName
        {
            get
            {
                // Example: Inner nested in Outer of namespace N gives "N.Outer/Inner". A nested
                // spec's own namespace is not used, as in Cecil's full names.
                var name = HasDeclaringType ? DeclaringType.FullyQualifiedName + "/" + EntityName : string.IsNullOrEmpty(Namespace) ? EntityName : Namespace + "." + EntityName;
                return IsArray ? name + "[]" : name;
            }
        }

        public TypeReferenceSpec MakeArray()
        {
            return new TypeReferenceSpec(this) { IsArray = true };
        }

        public bool IsWildcard()
        {
            return EntityName == Any;
        }

        /// <summary>
        /// Only the assembly is checked, whatever part is passed; the enum has a single member.
        /// </summary>
        public bool IsWildcard(TypeSubcomponent part)
        {
            return DefiningAssembly == Any;
        }

        public bool Matches(TypeReferenceSpec other)
        {
            if (IsWildcard() || other.IsWildcard())
                return true;

            // Example: a spec parsed from "Foo" has a null namespace and assembly, so it matches
            // "A.Foo" in any assembly, but not "A.Foo[]" or a Foo nested in another type. A
            // top-level spec only matches a top-level one.
            return EntityName == other.EntityName
                   && IsArray == other.IsArray
                   && SameOrUnspecified(Namespace, other.Namespace)
                   && SameOrUnspecified(DefiningAssembly, other.DefiningAssembly)
                   && (HasDeclaringType ? other.HasDeclaringType && DeclaringType.Matches(other.DeclaringType) : !other.HasDeclaringType);
        }

        public override string ToString()
        {
            return HasDefiningAssembly ? string.Format("[{0}] {1}", DefiningAssembly, FullyQualifiedName) : FullyQualifiedName;
        }

        private static bool SameOrUnspecified(string part, string other)
        {
            // A part counts as unspecified when it is null or "*" on either side. Two values that
            // are both given must be equal.
            return part == null || other == null || part == Any || other == Any || part == other;
        }
    }
}
