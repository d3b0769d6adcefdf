/*
 * Moves configured type references to another namespace and, when configured, to another assembly.
 * For each type reference that is not a definition, the first matching configuration decides what
 * happens. Within the same assembly the reference's namespace is renamed at once. Otherwise a
 * post-processing action builds a reference into the resolved target assembly, adds an assembly
 * reference and passes the site to a chain of handlers, each keyed on the kind of object in the
 * context data, until one returns true. Custom attribute arguments that hold moved types are
 * rebuilt into a copied attribute, and generic parameter constraints are visited explicitly with a
 * guard against revisiting a parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class MoveToNamespace : PostProcessAssemblyUpdaterStepBase
    {
        /// <summary>
        /// Hash codes of the generic parameters currently being visited; each is pushed on entry
        /// and popped on exit, so the stack holds only the parameters still open.
        /// </summary>
        Stack<long> visitedGenericParameterHashes = new Stack<long>();

        protected override void Visit(TypeReference typeReference, Context context)
        {
            base.Visit(typeReference, context);
            // Type definitions are never moved by this step, only references.
            if (typeReference.IsDefinition) return;
            var other = typeReference.AsReferenceSpec();
            // When several configurations match, the first in configuration order wins.
            var config = updateContext.Configuration.MoveToNamespace.FirstOrDefault(cfg => cfg.Source.Matches(other));
            if (config == null)
                return;

            // The cross-assembly case is deferred to post-processing, so the reference sites seen
            // during the visit are only changed after visiting ends.
            if (config.IsInDifferentAssembly)
            {
                PostProcessors.Add(() =>
                {
                    ApplyUpdateIfNotInVerifyMode(() =>
                    {
                        var updatedTypeReference = UpdatedTypeReferenceFor(typeReference, config);
                        AddReferenceIfRequired(updatedTypeReference.Module.Assembly.Name);
                        // Handlers run in this order and the first to return true ends the chain.
                        // Several return true for any object of their kind even when nothing
                        // matched, so later handlers are not tried for it.
                        // HandleReferenceInMethodReturnType returns false in every case, so a
                        // return type site falls through to the handlers after it.
                        if (HandleReferenceInInstruction(typeReference, updatedTypeReference, context)) return;
                        if (HandleReferenceInGenericParameterConstraint(typeReference, updatedTypeReference, context)) return;
                        if (HandleReferenceInTypeDefinition(updatedTypeReference, context)) return;
                        if (HandleReferenceInMethodReturnType(typeReference, updatedTypeReference, context)) return;
                        if (HandleReferenceInMethodReference(typeReference, updatedTypeReference, context)) return;
                        if (HandleReferenceInParameter(typeReference, updatedTypeReference, context)) return;
                        if (HandleReferenceInFieldReference(typeReference, updatedTypeReference, context)) return;
                        if (HandleReferenceInLocalVariableDeclaration(typeReference, updatedTypeReference, context)) return;
                        if (HandleReferenceInGenericInstance(typeReference, updatedTypeReference, context.Data)) return;
                        HandleReferenceInPropertyReference(typeReference, updatedTypeReference, context);
                    });
                });
            }
            else
            {
                ApplyUpdateIfNotInVerifyMode(() =>
                {
                    var oldFullName = typeReference.FullName;
                    // Renaming mutates this reference object in place, so every site holding the
                    // same object sees the new namespace.
                    typeReference.Namespace = config.Target;
                    updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}'", oldFullName, typeReference.FullName, context.ReferenceSiteDetails());
                });
            }
        }

        private bool HandleReferenceInInstruction(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
        {
            var instruction = context.Data as Instruction;
            if (instruction == null)
                return false;
            var asTypeRef = instruction.Operand as TypeReference;
            // References are matched by metadata token, not by object identity, so a distinct
            // object with the same token also counts.
            if (asTypeRef == null || asTypeRef.MetadataToken != originalTypeReference.MetadataToken) return false;
            updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}'.", originalTypeReference.FullName, updatedTypeReference.FullName, context.ReferenceSiteDetails());
            instruction.Operand = updatedTypeReference;
            return true;
        }

        TypeReference UpdatedTypeReferenceFor(TypeReference typeReference, MoveToNamespaceConfig config)
        {
            // The target assembly is found by parsing the configured name and resolving it through
            // the main module's resolver; its main module becomes both the module and the scope of
            // the new reference.
            var module = updateContext.Assembly.MainModule
                .AssemblyResolver
                .Resolve(AssemblyNameReference.Parse(config.NewAssemblyName)).MainModule;
            // Only the namespace comes from configuration; the type's simple name is kept.
            var newTypeRef = new TypeReference(config.Target, typeReference.Name, module, module);
            // Importing yields a reference usable from the module being updated.
            return updateContext.Assembly.MainModule.ImportReference(newTypeRef);
        }

        private bool HandleReferenceInGenericParameterConstraint(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
        {
            var asGenPara = context.Data as GenericParameter;
            if (asGenPara == null)
                return false;
            // Every constraint with a matching token is replaced, and true is returned for any
            // generic parameter, even one where nothing matched.
            for (var i = 0; i < asGenPara.Constraints.Count; i++)
            {
                var cons = asGenPara.Constraints[i].ConstraintType;
                if (cons.MetadataToken != originalTypeReference.MetadataToken)
                {
                    continue;
                }
                updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Type reference '{0}' replaced with '{1}' in generic constraint '{2}' of '{3}'.", originalTypeReference.FullName, updatedTypeReference.FullName, asGenPara.FullName, asGenPara.Owner);
                asGenPara.Constraints[i].ConstraintType = updatedTypeReference;
            }
            return true;
        }

        private bool HandleReferenceInPropertyReference(TypeReference typeReference, TypeReference updatedTypeReference, Context context)
        {
            var asProperty = context.Data as PropertyReference;
            if (asProperty == null)
                return false;
            updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}' (property).", typeReference.FullName, updatedTypeReference.FullName, asProperty.FullName);
            // The log line is written before either check, and the property type and the declaring
            // type are each replaced on their own when they match.
            if (asProperty.PropertyType.MetadataToken == typeReference.MetadataToken)
                asProperty.PropertyType = updatedTypeReference;
            if (asProperty.DeclaringType.MetadataToken == typeReference.MetadataToken)
                asProperty.DeclaringType = updatedTypeReference;
            return true;
        }

        private bool HandleReferenceInTypeDefinition(TypeReference updatedTypeReference, Context context)
        {
            var asTd = context.Data as TypeDefinition;
            if (asTd == null)
                return false;
            updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}' (base type).", asTd.BaseType.FullName, updatedTypeReference.FullName, asTd.FullName);
            // Any type definition reaching this handler has its base type replaced without a token
            // check, and the log shows the base type it had before.
            asTd.BaseType = updatedTypeReference;
            return true;
        }

        private bool HandleReferenceInGenericInstance(TypeReference typeReference, TypeReference updatedTypeReference, object referencer)
        {
            var asGen = referencer as IGenericInstance;
            if (asGen == null)
                return false;
            var genArgs = asGen.GenericArguments;
            // All direct generic arguments with the matching token are replaced, so
            // Dictionary<Old, Old> gets both replaced, but nested ones such as List<List<Old>> are
            // not searched. True is returned for any generic instance.
            for (var i = 0; i < genArgs.Count; i++)
            {
                if (genArgs[i].MetadataToken == typeReference.MetadataToken)
                {
                    updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}'.", typeReference.FullName, updatedTypeReference.FullName, asGen);
                    genArgs[i] = updatedTypeReference;
                }
            }
            return true;
        }

        private bool HandleReferenceInParameter(TypeReference typeReference, TypeReference updatedTypeReference, Context context)
        {
            var asParam = context.Data as ParameterReference;
            // Only a parameter whose type token matches is handled; Index is zero-based, so the
            // log shows the position counting from one.
            if (asParam == null || asParam.ParameterType.MetadataToken != typeReference.MetadataToken) return false;
            updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Type reference '{0}' replaced with '{1}' in parameter '{2}' ({3}) of {4}.", typeReference.FullName, updatedTypeReference.FullName, asParam.Name, asParam.Index + 1, context.ReferenceSiteDetails());
            asParam.ParameterType = updatedTypeReference;
            return true;
        }

        private bool HandleReferenceInLocalVariableDeclaration(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
        {
            var localVarRef = context.Data as VariableReference;
            if (localVarRef == null) return false;
            if (localVarRef.VariableType.MetadataToken == originalTypeReference.MetadataToken)
            {
                updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Type reference '{0}' replaced with '{1}' in local variable '{2}' of {3}.", originalTypeReference.FullName, updatedTypeReference.FullName, localVarRef, context.ReferenceSiteDetails());
                localVarRef.VariableType = updatedTypeReference;
            }
        
            // The generic check runs on the variable type even after it was replaced, which covers
            // types such as List<Old> where the token belongs to an argument; true is returned for
            // any local variable.
            HandleReferenceInGenericInstance(originalTypeReference, updatedTypeReference, localVarRef.VariableType);
            return true;
        }

        private bool HandleReferenceInMethodReturnType(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
        {
            var methodRet = context.Data as MethodReturnType;
            if (methodRet == null)
                return false;
            if (methodRet.ReturnType.MetadataToken == originalTypeReference.MetadataToken)
            {
                updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Type reference '{0}' replaced with '{1}' in return type of '{2}'.", originalTypeReference.FullName, updatedTypeReference.FullName, methodRet.Method);
                methodRet.ReturnType = updatedTypeReference;
            }
            return false;
        }

        private bool HandleReferenceInFieldReference(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
        {
            var fieldRef = context.Data as FieldReference;
            if (fieldRef == null) return false;
            // The declaring type is checked first; when both match, only the declaring type is
            // replaced in this pass.
            if (fieldRef.DeclaringType.MetadataToken == originalTypeReference.MetadataToken)
            {
                updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the declaring type of field '{2}'.", originalTypeReference.FullName, updatedTypeReference.FullName, fieldRef.FullName);
                fieldRef.DeclaringType = updatedTypeReference;
                return true;
            } 
            else if (fieldRef.FieldType.MetadataToken == originalTypeReference.MetadataToken)
            {
                updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the field type of '{2}'.", originalTypeReference.FullName, updatedTypeReference.FullName, fieldRef.FullName);
                fieldRef.FieldType = updatedTypeReference;
                return true;
            }
            return false;
        }

        private bool HandleReferenceInMethodReference(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
        {
            var methodRef = context.Data as MethodReference;
            if (methodRef == null)
                return false;
            if (methodRef.DeclaringType.MetadataToken == originalTypeReference.MetadataToken)
            {
                updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the declaring type of method '{2}'.", originalTypeReference.FullName, updatedTypeReference.FullName, methodRef.FullName);
                methodRef.DeclaringType = updatedTypeReference;
            }
            // Generic arguments of a generic instance method are replaced as well, and true is
            // returned for any method reference.
            HandleReferenceInGenericInstance(originalTypeReference, updatedTypeReference, methodRef);
            return true;
        }

        private void AddReferenceIfRequired(AssemblyNameDefinition assemblyName)
        {
            // Assembly references are compared by full name, so a reference to the same assembly
            // is not added twice.
            if (updateContext.Assembly.MainModule.AssemblyReferences.Any(an => an.FullName == assemblyName.FullName)) return;
            updateContext.Assembly.MainModule.AssemblyReferences.Add(assemblyName);
        }

        protected override void Visit(CustomAttribute customAttribute, Context context)
        {
            // The cast throws unless the context data is a custom attribute provider.
            var owner = (ICustomAttributeProvider)context.Data;
            var replaced = false;
            // A full copy with the same constructor is built. Each constructor argument, property
            // and field is carried over in order and substituted when it holds a moved type.
            var newCustomAttr = new CustomAttribute(customAttribute.Constructor);
            for (var i = 0; i < customAttribute.ConstructorArguments.Count; i++)
            {
                var newArgument = HandleCustomAttribute(customAttribute.ConstructorArguments[i], customAttribute, owner);
                if (!newArgument.HasValue)
                {
                    newCustomAttr.ConstructorArguments.Add(customAttribute.ConstructorArguments[i]);
                }
                else
                {
                    replaced = true;
                    newCustomAttr.ConstructorArguments.Add(newArgument.Value);
                }
            }

            for (var i = 0; i < customAttribute.Properties.Count; i++)
            {
                var prop = customAttribute.Properties[i];
                var newArgument = HandleCustomAttribute(prop.Argument, customAttribute, owner);
                if (newArgument.HasValue)
                {
                    prop = new CustomAttributeNamedArgument(customAttribute.Properties[i].Name, newArgument.Value);
                    replaced = true;
                }
                newCustomAttr.Properties.Add(prop);
            }

            foreach (var field in customAttribute.Fields)
            {
                var newArgument = HandleCustomAttribute(field.Argument, customAttribute, owner);
                replaced |= newArgument.HasValue;
                newCustomAttr.Fields.Add(newArgument.HasValue ? new CustomAttributeNamedArgument(field.Name, newArgument.Value) : field);
            }
            // The original attribute is swapped for the copy only if at least one argument
            // changed, and the swap is queued for post-processing rather than done during the
            // visit.
            if (replaced)
            {
                PostProcessors.Add(() =>
                {
                    ApplyUpdateIfNotInVerifyMode(() =>
                    {
                        owner.CustomAttributes.Remove(customAttribute);
                        owner.CustomAttributes.Add(newCustomAttr);
                    });
                });
            }
        }

        private CustomAttributeArgument? HandleCustomAttribute(CustomAttributeArgument argument, CustomAttribute customAttribute, ICustomAttributeProvider appliedTo)
        {
            // Only arguments whose value is a type reference, as typeof arguments are, can be
            // moved; null tells the caller to keep the argument as it is.
            var typeRef = argument.Value as TypeReference;
            if (typeRef == null)
                return null;
            var other = typeRef.AsReferenceSpec();

            var config = updateContext.Configuration.MoveToNamespace.FirstOrDefault(cfg => cfg.Source.Matches(other));
            if (config == null)
            {
                return null;
            }

            var updatedTypeReference = UpdatedTypeReferenceFor(typeRef, config);
            // The new argument keeps the argument's type (System.Type) with the moved type reference
            // as its value.
            var newArgument = new CustomAttributeArgument(argument.Type, updatedTypeReference);
            updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Type reference '{0}' replaced with '{1}' in custom attribute '{2}' applied to '{3}'.", typeRef.FullName, updatedTypeReference.FullName, customAttribute.AttributeType.FullName, appliedTo);
            return newArgument;
        }

        protected override void Visit(GenericParameter genericParameter, Context context)
        {
            // A parameter already open further up the stack is skipped. This stops re-entry when
            // visiting a constraint leads back to the same parameter, as T : IComparable<T> can.
            if (visitedGenericParameterHashes.Contains(genericParameter.GetHashCode()))
                return;
            visitedGenericParameterHashes.Push(genericParameter.GetHashCode());
            base.Visit(genericParameter, context);
            // Constraint types are visited explicitly, each with a context derived from the
            // parameter through context.GenericParameter.
            foreach (var constraint in genericParameter.Constraints)
            {
                base.VisitTypeReference(constraint.ConstraintType, context.GenericParameter(genericParameter));
            }
            visitedGenericParameterHashes.Pop();
        }
    }
}
