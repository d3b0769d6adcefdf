/*
 * Start builds a root Context that holds the assembly with Role.None. The virtual Visit overloads
 * then descend through the modules, types and members, making child contexts through Child,
 * ReturnType, Attribute or GenericParameter, so that the Parent links record the path to every
 * reference. VisitTypeReference sends a type reference to its most specific overload. Private
 * helpers walk instruction operands, signatures, generic parameters and arguments, and attribute
 * arguments. An override that does not call its base stops the walk below that item. The visitor
 * keeps no fields: the chain of contexts is its only state.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Unity.Cecil.Visitor
{
    /// <summary>
    /// Walks every type reference of an assembly, from each site that holds one, giving each
    /// visit the Context of that site. A subclass overrides the visits it cares about and calls
    /// the base to keep walking below them.
    /// </summary>
    public class Visitor
    {
        /// <summary>
        /// The root context has no parent and holds the assembly itself as Data.
        /// </summary>
        internal void Start(AssemblyDefinition assemblyDefinition)
        {
            Visit(assemblyDefinition, new Context(null, assemblyDefinition, Role.None));
        }

        protected virtual void Visit(AssemblyDefinition assemblyDefinition, Context context)
        {
            // Assembly and module attributes get contexts with their owner as Data and
            // Role.Attribute.
            VisitAttributes(assemblyDefinition, context);
            foreach (var module in assemblyDefinition.Modules)
            {
                VisitAttributes(module, context);
                // Module.Types lists only top-level types; nested types are reached through their
                // declaring type's visit.
                foreach (var type in module.Types)
                    Visit(type, context.Child(type, Role.None));
            }
        }

        protected virtual void Visit(TypeDefinition typeDefinition, Context context)
        {
            VisitAttributes(typeDefinition, context);
            // BaseType is null for interfaces and System.Object; VisitTypeReference skips the
            // null.
            VisitTypeReference(typeDefinition.BaseType, context.Child(typeDefinition, Role.BaseType));
            foreach (var implementation in typeDefinition.Interfaces)
            {
                // Attributes on an interface implementation belong to the implementation, not to
                // the type.
                VisitAttributes(implementation, context);
                VisitTypeReference(implementation.InterfaceType, context.Child(implementation, Role.Interface));
            }

            // The constraints of the type's generic parameters are walked here, where the
            // parameters are declared.
            VisitGenericParameters(typeDefinition, context);
            foreach (var field in typeDefinition.Fields)
                Visit(field, context.Child(field, Role.None));
            foreach (var method in typeDefinition.Methods)
                Visit(method, context.Child(method, Role.None));
            foreach (var property in typeDefinition.Properties)
                Visit(property, context.Child(property, Role.None));
            foreach (var eventDefinition in typeDefinition.Events)
                Visit(eventDefinition, context.Child(eventDefinition, Role.None));
            foreach (var nested in typeDefinition.NestedTypes)
                Visit(nested, context.Child(nested, Role.None));
        }

        protected virtual void Visit(FieldDefinition fieldDefinition, Context context)
        {
            VisitAttributes(fieldDefinition, context);
            VisitTypeReference(fieldDefinition.FieldType, context.Child(fieldDefinition, Role.FieldType));
        }

        protected virtual void Visit(MethodDefinition methodDefinition, Context context)
        {
            VisitAttributes(methodDefinition, context);
            // Return-value attributes sit on MethodReturnType, apart from the method's own
            // attributes.
            VisitAttributes(methodDefinition.MethodReturnType, context);
            VisitGenericParameters(methodDefinition, context);
            VisitSignature(methodDefinition, context);
            // Each explicitly overridden method goes through the MethodReference overload, with
            // the overriding method as Data and Role.Override.
            foreach (var overridden in methodDefinition.Overrides)
                Visit(overridden, context.Child(methodDefinition, Role.Override));

            // A method without a body (abstract or extern, say) stops here.
            if (!methodDefinition.HasBody)
                return;

            foreach (var variable in methodDefinition.Body.Variables)
                Visit(variable, context.Child(variable, Role.LocalType));
            // CatchType is null for finally and fault handlers, and VisitTypeReference skips it.
            foreach (var handler in methodDefinition.Body.ExceptionHandlers)
                VisitTypeReference(handler.CatchType, context.Child(handler, Role.CatchType));
            // Instructions share the method's context; VisitOperand adds a child context for each
            // one whose operand is a reference.
            foreach (var instruction in methodDefinition.Body.Instructions)
                VisitOperand(instruction, context);
        }

        protected virtual void Visit(PropertyDefinition propertyDefinition, Context context)
        {
            VisitAttributes(propertyDefinition, context);
            // Property and event types are reported under Role.ReturnType, with the property or
            // event as Data.
            VisitTypeReference(propertyDefinition.PropertyType, context.ReturnType(propertyDefinition));
        }

        protected virtual void Visit(EventDefinition eventDefinition, Context context)
        {
            VisitAttributes(eventDefinition, context);
            VisitTypeReference(eventDefinition.EventType, context.ReturnType(eventDefinition));
        }

        /// <summary>
        /// The parameter type takes the caller's context unchanged; VisitSignature gives it
        /// Role.ParameterType.
        /// </summary>
        protected virtual void Visit(ParameterDefinition parameterDefinition, Context context)
        {
            VisitAttributes(parameterDefinition, context);
            VisitTypeReference(parameterDefinition.ParameterType, context);
        }

        /// <summary>
        /// Locals arrive with Role.LocalType and the variable as Data.
        /// </summary>
        protected virtual void Visit(VariableDefinition variableDefinition, Context context)
        {
            VisitTypeReference(variableDefinition.VariableType, context);
        }

        protected virtual void Visit(CustomAttribute customAttribute, Context context)
        {
            // The constructor goes through the MethodReference overload; a constructor defined in
            // this assembly is a definition, so nothing below it is walked.
            Visit(customAttribute.Constructor, context.Child(customAttribute, Role.AttributeConstructor));
            // One context serves every constructor, field and property argument of the attribute.
            var argumentContext = context.Child(customAttribute, Role.AttributeArgument);
            foreach (var argument in customAttribute.ConstructorArguments)
                VisitArgument(argument, argumentContext);
            foreach (var named in customAttribute.Fields.Concat(customAttribute.Properties))
                VisitArgument(named.Argument, argumentContext);
        }

        /// <summary>
        /// Nothing is walked below a generic parameter: its constraints are walked where it is
        /// declared, so a constraint that names its own parameter cannot loop.
        /// </summary>
        protected virtual void Visit(GenericParameter genericParameter, Context context)
        {
        }

        /// <summary>
        /// The element type and each type argument are walked; the instance itself gets no
        /// Declaring walk here.
        /// </summary>
        protected virtual void Visit(GenericInstanceType genericInstanceType, Context context)
        {
            VisitTypeReference(genericInstanceType.ElementType, context.Child(genericInstanceType, Role.ElementType));
            VisitGenericArguments(genericInstanceType, context);
        }

        /// <summary>
        /// A nested type reference walks its enclosing type with Role.DeclaringType; a
        /// specification such as an array, pointer or by-ref walks its element type.
        /// </summary>
        protected virtual void Visit(TypeReference typeReference, Context context)
        {
            VisitTypeReference(typeReference.DeclaringType, context.Child(typeReference, Role.Declaring));
            var specification = typeReference as TypeSpecification;
            if (specification != null)
                VisitTypeReference(specification.ElementType, context.Child(typeReference, Role.ElementType));
            var modifier = typeReference as IModifierType;
            // A modopt or modreq type is also a TypeSpecification, so both its element type and
            // its modifier type are walked.
            if (modifier != null)
                VisitTypeReference(modifier.ModifierType, context.Child(typeReference, Role.ElementType));
            var functionPointer = typeReference as FunctionPointerType;
            // A function pointer walks its return and parameter types like a method signature.
            if (functionPointer != null)
                VisitSignature(functionPointer, context.Child(typeReference, Role.ElementType));
        }

        /// <summary>
        /// Members defined in the assembly are walked where they are defined, so only their use
        /// is reported here.
        /// </summary>
        protected virtual void Visit(MethodReference methodReference, Context context)
        {
            var genericInstance = methodReference as GenericInstanceMethod;
            if (genericInstance != null)
            {
                // The call is virtual, so an override also sees the element method, with the
                // generic instance as Data and Role.ElementType.
                Visit(genericInstance.ElementMethod, context.Child(genericInstance, Role.ElementType));
                VisitGenericArguments(genericInstance, context);
                return;
            }

            // This check follows the generic-instance branch because a GenericInstanceMethod is
            // not a definition itself.
            if (methodReference.IsDefinition)
                return;
            VisitTypeReference(methodReference.DeclaringType, context.Child(methodReference, Role.Declaring));
            // The signature shares the method's context, so its return type appears under
            // Role.ReturnType and each parameter under Role.ParameterType.
            VisitSignature(methodReference, context);
        }

        protected virtual void Visit(FieldReference fieldReference, Context context)
        {
            // A field defined in this assembly stops here, as method definitions do.
            if (fieldReference.IsDefinition)
                return;
            VisitTypeReference(fieldReference.DeclaringType, context.Child(fieldReference, Role.Declaring));
            VisitTypeReference(fieldReference.FieldType, context.Child(fieldReference, Role.FieldType));
        }

        /// <summary>
        /// Dispatches on the run-time type, so a generic instance or a generic parameter reaches
        /// its own visit; a null reference (no base type, say) is skipped.
        /// </summary>
        protected void VisitTypeReference(TypeReference typeReference, Context context)
        {
            // The tests are needed because C# picks an overload by static type; without them, both
            // kinds would land in Visit(TypeReference).
            var genericInstance = typeReference as GenericInstanceType;
            var genericParameter = typeReference as GenericParameter;
            if (genericInstance != null)
                Visit(genericInstance, context);
            else if (genericParameter != null)
                Visit(genericParameter, context);
            else if (typeReference != null)
                Visit(typeReference, context);
        }

        /// <summary>
        /// Operands that are not references, such as constants, branch targets and locals, match no
        /// case and are skipped; a calli CallSite is walked as a bare signature.
        /// </summary>
        private void VisitOperand(Instruction instruction, Context context)
        {
            switch (instruction.Operand)
            {
                case MethodReference method:
                    // The instruction becomes the Data here, which lets a visit find the
                    // instruction that holds the reference.
                    Visit(method, context.Child(instruction, Role.CallOperand));
                    break;
                case FieldReference field:
                    Visit(field, context.Child(instruction, Role.FieldOperand));
                    break;
                case TypeReference type:
                    VisitTypeReference(type, context.Child(instruction, Role.OperandType));
                    break;
                case CallSite callSite:
                    VisitSignature(callSite, context.Child(instruction, Role.CallOperand));
                    break;
            }
        }

        private void VisitSignature(IMethodSignature signature, Context context)
        {
            // The return type's context holds the MethodReturnType as Data, not the signature's
            // owner.
            VisitTypeReference(signature.ReturnType, context.ReturnType(signature.MethodReturnType));
            foreach (var parameter in signature.Parameters)
                Visit(parameter, context.Child(parameter, Role.ParameterType));
        }

        /// <summary>
        /// Constraints are walked here because Visit(GenericParameter) is empty; in T :
        /// IComparable&lt;T&gt;, T is reached again only as a generic argument, where that empty
        /// visit ends the walk.
        /// </summary>
        private void VisitGenericParameters(IGenericParameterProvider owner, Context context)
        {
            foreach (var genericParameter in owner.GenericParameters)
            {
                VisitAttributes(genericParameter, context);
                Visit(genericParameter, context.Child(genericParameter, Role.None));
                foreach (var constraint in genericParameter.Constraints)
                    VisitTypeReference(constraint.ConstraintType, context.GenericParameter(genericParameter));
            }
        }

        private void VisitGenericArguments(IGenericInstance genericInstance, Context context)
        {
            // All arguments share one context with Role.GenericArgument; for Dictionary<string,
            // int>, both string and int get it.
            foreach (var argument in genericInstance.GenericArguments)
                VisitTypeReference(argument, context.Child(genericInstance, Role.GenericArgument));
        }

        private void VisitAttributes(ICustomAttributeProvider owner, Context context)
        {
            foreach (var customAttribute in owner.CustomAttributes)
                Visit(customAttribute, context.Attribute(owner));
        }

        private void VisitArgument(CustomAttributeArgument argument, Context context)
        {
            // The declared type is walked first, then any type the value holds: an object argument
            // holding typeof(X) visits System.Object, then the boxed argument's System.Type, then
            // X.
            VisitTypeReference(argument.Type, context);
            switch (argument.Value)
            {
                // typeof(X) arguments
                case TypeReference type:
                    VisitTypeReference(type, context);
                    break;
                // arguments of type object hold a boxed argument, arrays one argument an item
                case CustomAttributeArgument boxed:
                    VisitArgument(boxed, context);
                    break;
                // Array items recurse one by one; a null array value matches no case.
                case CustomAttributeArgument[] items:
                    foreach (var item in items)
                        VisitArgument(item, context);
                    break;
            }
        }
    }

    public static class VisitorExtensions
    {
        /// <summary>
        /// Start is internal, so code outside this assembly begins a walk here.
        /// </summary>
        public static void Accept(this AssemblyDefinition assemblyDefinition, Visitor visitor)
        {
            visitor.Start(assemblyDefinition);
        }
    }
}
