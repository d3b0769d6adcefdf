using System.Linq;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// How a method reference reads as a spec.
    /// </summary>
    public enum ReferenceParserOptions
    {
        // A method reads as itself, accessors included.
        None,
        // A property accessor (get_X, set_X) reads as the property X with the accessor's return
        // type, so that a rule declared on a property matches a call of its getter.
        AccessorAsProperty,
        Default = AccessorAsProperty
    }

    /// <summary>
    /// Reads the text of a rule: a type as "[Assembly] Namespace.Outer/Nested[]" or "*", a member as
    /// "[Assembly] Namespace.Type.Name&lt;GenericArguments&gt;(ParameterTypes)" with all but Name
    /// optional.
    /// </summary>
    public static class ReferenceParser
    {
        public static TypeReferenceSpec ParseType(string text)
        {
            string assembly;
            text = SplitAssembly(text, out assembly);
            var isArray = text.EndsWith("[]");
            if (isArray)
                text = text.Substring(0, text.Length - 2);

            TypeReferenceSpec spec = null;
            foreach (var name in text.Split('/'))
            {
                var dot = name.LastIndexOf('.');
                spec = spec != null
                    ? new TypeReferenceSpec(assembly, string.Empty, name) { DeclaringType = spec }
                    : new TypeReferenceSpec(assembly, dot < 0 ? null : name.Substring(0, dot), name.Substring(dot + 1));
            }

            return isArray ? spec.MakeArray() : spec;
        }

        /// <summary>
        /// A member with no type has a null DeclaringType; its ElementType is any type.
        /// </summary>
        public static MemberReferenceSpec ParseMember(string text)
        {
            string assembly;
            text = SplitAssembly(text, out assembly);

            string[] parameters = null;
            var open = text.IndexOf('(');
            if (open >= 0)
            {
                var list = text.Substring(open + 1, text.LastIndexOf(')') - open - 1);
                parameters = Split(list);
                text = text.Substring(0, open);
            }

            var genericArguments = new string[0];
            var angle = text.IndexOf('<');
            if (angle >= 0)
            {
                genericArguments = Split(text.Substring(angle + 1, text.LastIndexOf('>') - angle - 1));
                text = text.Substring(0, angle);
            }

            var dot = text.LastIndexOf('.');
            var declaringType = dot < 0 ? null : ParseType((assembly != null ? "[" + assembly + "] " : string.Empty) + text.Substring(0, dot));
            return new MemberReferenceSpec(declaringType, text.Substring(dot + 1).Trim(), TypeReferenceSpec.Wildcard, open >= 0, parameters)
            {
                GenericArguments = genericArguments.ToList()
            };
        }

        private static string SplitAssembly(string text, out string assembly)
        {
            text = text.Trim();
            assembly = null;
            if (!text.StartsWith("["))
                return text;

            var close = text.IndexOf(']');
            assembly = text.Substring(1, close - 1).Trim();
            return text.Substring(close + 1).Trim();
        }

        private static string[] Split(string list)
        {
            return list.Split(',').Select(item => item.Trim()).Where(item => item.Length > 0).ToArray();
        }
    }
}
