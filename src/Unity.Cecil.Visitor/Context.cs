using Mono.Cecil;

namespace Unity.Cecil.Visitor
{
    /// <summary>
    /// Where a visited item sits: what holds it (Data), how it relates to that holder (Role) and
    /// the context of the holder (Parent).
    /// </summary>
    public class Context
    {
        internal Context(Context parent, object data, Role role)
        {
            Parent = parent;
            Data = data;
            Role = role;
        }

        public Context Parent { get; private set; }

        public object Data { get; private set; }

        public Role Role { get; private set; }

        public Context ReturnType(object owner)
        {
            return Child(owner, Role.ReturnType);
        }

        public Context Attribute(ICustomAttributeProvider owner)
        {
            return Child(owner, Role.Attribute);
        }

        /// <summary>
        /// The context of a constraint of the generic parameter.
        /// </summary>
        public Context GenericParameter(GenericParameter genericParameter)
        {
            return Child(genericParameter, Role.Constraint);
        }

        internal Context Child(object data, Role role)
        {
            return new Context(this, data, role);
        }
    }
}
