namespace Unity.Cecil.Visitor
{
    /// <summary>
    /// How the reference being visited relates to the Data of its context.
    /// </summary>
    public enum Role
    {
        None,
        BaseType,
        Interface,
        Constraint,
        Attribute,
        AttributeConstructor,
        AttributeArgument,
        ReturnType,
        ParameterType,
        FieldType,
        LocalType,
        CatchType,
        CallOperand,
        FieldOperand,
        OperandType,
        Declaring,
        ElementType,
        GenericArgument,
        Override,
        // Reserved for internal call sites; the walk itself gives it to no site.
        ICall
    }
}
