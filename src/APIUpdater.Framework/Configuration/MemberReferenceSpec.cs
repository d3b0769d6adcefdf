using System.Collections.Generic;
using System.Linq;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// A field, property, event or method as a rule names it. ParameterTypes holds the full names
    /// of a method's parameter types; null means "the same as the member it replaces", and "(*)"
    /// any parameters.
    /// </summary>
    public class MemberReferenceSpec
    {
        public MemberReferenceSpec(TypeReferenceSpec declaringType, string memberName, TypeReferenceSpec elementType, bool isMethod, params string[] parameterTypes)
        {
            DeclaringType = declaringType;
            MemberName = memberName;
            ElementType = elementType;
            IsMethod = isMethod;
            ParameterTypes = parameterTypes;
            GenericArguments = new List<string>();
        }

        public TypeReferenceSpec DeclaringType { get; internal set; }

        public string MemberName { get; private set; }

        /// <summary>
        /// The type of a field, property or event, or the return type of a method.
        /// </summary>
        public TypeReferenceSpec ElementType { get; private set; }

        public bool IsMethod { get; internal set; }

        public IList<string> ParameterTypes { get; private set; }

        public List<string> GenericArguments { get; set; }

        public bool HasGenericArguments
        {
            get { return GenericArguments.Count > 0; }
        }

        public bool HasSameParameterListAsOriginal()
        {
            return ParameterTypes == null;
        }

        public bool Matches(MemberReferenceSpec other)
        {
            return MemberName == other.MemberName
                   && IsMethod == other.IsMethod
                   && GenericArguments.Count == other.GenericArguments.Count
                   && DeclaringType.Matches(other.DeclaringType)
                   && ElementType.Matches(other.ElementType)
                   && (!IsMethod || AnyParameters() || other.AnyParameters() || ParameterTypes.SequenceEqual(other.ParameterTypes));
        }

        public override string ToString()
        {
            var genericArguments = HasGenericArguments ? "<" + string.Join(", ", GenericArguments) + ">" : string.Empty;
            var parameters = IsMethod && ParameterTypes != null ? "(" + string.Join(", ", ParameterTypes) + ")" : string.Empty;
            return string.Format("{0} {1}.{2}{3}{4}", ElementType, DeclaringType, MemberName, genericArguments, parameters);
        }

        private bool AnyParameters()
        {
            return ParameterTypes == null || (ParameterTypes.Count == 1 && ParameterTypes[0] == "*");
        }
    }
}
