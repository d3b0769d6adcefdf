/*
 * Rewrites type references in the assembly being updated to the targets in the configured type
 * replacements, with one visitor override per place a type can appear: base types, field declaring
 * and field types, generic arguments, method return and declaring types, property, parameter and
 * local types, generic constraints and instruction operands. Each override asks
 * MatchingConfigurationFor for a config, which also matches a nested type through its configured
 * enclosing type. It then passes the change as a delegate, with the config's ForceUpdateRound, to
 * ApplyUpdateIfNotInVerifyMode. ApplyTypeReferenceUpdating resolves the target and imports it into
 * the main module, and FixArrayTypeIfNeeded re-wraps arrays that were matched by element type.
 */
using System.Linq;
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using JetBrains.Annotations;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Unity.Cecil.Visitor;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace AssemblyUpdater.Steps
{
    /// <summary>
    /// The overrides differ in when base.Visit runs: first, last, only when nothing matched, or
    /// never, as for generic parameters and operand types.
    /// </summary>
    [UsedImplicitly]
    public class TypeReferenceUpdater : AssemblyUpdaterStepBase
    {
        // Instruction operand type references are handled as a special-case in TypeReference
        protected override void Visit(TypeDefinition typeDefinition, Context context)
        {
            // The base type is matched as it is, not by element type; a type with no base type
            // gives null, which MatchingConfigurationFor treats as no match.
            var updateConfig = MatchingConfigurationFor(typeDefinition.BaseType);
            if (updateConfig != null)
            {
                ApplyUpdateIfNotInVerifyMode(() =>
                {
                    var oldFullName = typeDefinition.BaseType.FullName;
                    typeDefinition.BaseType = ApplyTypeReferenceUpdating(updateConfig, typeDefinition.BaseType);
                    updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as base type of '{2}'.", oldFullName, typeDefinition.BaseType.FullName, typeDefinition.FullName);
                }, updateConfig.ForceUpdateRound);
            }
            // Runs whether or not the base type matched, so the rest of the type is still visited.
            base.Visit(typeDefinition, context);
        }

        protected override void Visit(FieldReference fieldReference, Context context)
        {
            var declaringType = fieldReference.DeclaringType;
            var config = MatchingConfigurationFor(declaringType);
            // Only this path hands the reference on to base.Visit; a matched reference returns
            // once its update delegate is passed on.
            if (config == null)
            {
                base.Visit(fieldReference, context);
                return;
            }

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var oldFullName = fieldReference.DeclaringType.FullName;
                fieldReference.DeclaringType = ApplyTypeReferenceUpdating(config, declaringType);
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}'.", oldFullName, fieldReference.DeclaringType.FullName,
                    context.ReferenceSiteDetails());
            }, config.ForceUpdateRound);
        }

        protected override void Visit(FieldDefinition fieldDefinition, Context context)
        {
            var fieldType = fieldDefinition.FieldType;
            // Matched on the element type, so a field of type Old[] matches a config for Old and
            // ends up as New[] after FixArrayTypeIfNeeded.
            var config = MatchingConfigurationFor(fieldType.GetElementType());
            if (config == null)
            {
                base.Visit(fieldDefinition, context);
                return;
            }

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var oldFullName = fieldDefinition.FieldType.FullName;
                // fieldType was read before the delegate was built, so the array check compares
                // against what the field held when it was matched.
                fieldDefinition.FieldType = FixArrayTypeIfNeeded(ApplyTypeReferenceUpdating(config, fieldType), fieldType);
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the field type of '{2}'.", oldFullName, fieldDefinition.FieldType.FullName, fieldDefinition);
            }, config.ForceUpdateRound);
        }

        protected override void Visit(GenericInstanceType genericInstanceType, Context context)
        {
            UpdateGenericArguments(genericInstanceType);
            // An argument that is itself a generic instance has its own arguments updated there.
            base.Visit(genericInstanceType, context);
        }

        // The arguments of a generic instance type or method; an array is matched on its element
        // type, as a field's is.
        private void UpdateGenericArguments(IGenericInstance genericInstance)
        {
            // An index loop lets each replacement be written back into its own slot, e.g.
            // List<Old> becomes List<New>.
            for (var i = 0; i < genericInstance.GenericArguments.Count; i++)
            {
                var config = MatchingConfigurationFor(genericInstance.GenericArguments[i].GetElementType());
                if (config == null)
                    continue;

                // A for statement shares one loop variable across iterations, so the delegate
                // captures this per-iteration copy instead of i.
                var currentIndex = i;
                ApplyUpdateIfNotInVerifyMode(() =>
                {
                    var oldFullName = genericInstance.GenericArguments[currentIndex].FullName;
                    var genericInstanceStr = genericInstance.ToString();
                    var argument = genericInstance.GenericArguments[currentIndex];
                    genericInstance.GenericArguments[currentIndex] = FixArrayTypeIfNeeded(ApplyTypeReferenceUpdating(config, argument), argument);
                    updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as a generic parameter type in '{2}'.", oldFullName,
                        genericInstance.GenericArguments[currentIndex].FullName, genericInstanceStr);
                }, config.ForceUpdateRound);
            }
        }

        protected override void Visit(MethodDefinition methodDefinition, Context context)
        {
            base.Visit(methodDefinition, context);
            // Matched by element type, like fields; a method returning Old[] becomes one returning
            // New[].
            var config = MatchingConfigurationFor(methodDefinition.ReturnType.GetElementType());
            if (config == null)
                return;

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var newReturnType = ApplyTypeReferenceUpdating(config, methodDefinition.ReturnType);
                // Logged before the assignment because the old name is read from ReturnType
                // itself.
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the return type of '{2}'.", methodDefinition.ReturnType.FullName,
                    newReturnType.FullName, methodDefinition.FullName);
                // ReturnType still holds the original here, which FixArrayTypeIfNeeded needs in
                // order to see whether it was an array.
                methodDefinition.ReturnType = FixArrayTypeIfNeeded(newReturnType, methodDefinition.ReturnType);
            }, config.ForceUpdateRound);
        }

        protected override void Visit(MethodReference methodReference, Context context)
        {
            // Generic instance references have their arguments updated here and are left to the base
            // visitor so their element method is updated there.
            if (methodReference.IsGenericInstance && !methodReference.IsDefinition)
            {
                // IsGenericInstance on a reference that is not a definition means a
                // GenericInstanceMethod in Cecil, so the cast holds; its return and declaring
                // types are not matched on this path.
                UpdateGenericArguments((GenericInstanceMethod) methodReference);
                base.Visit(methodReference, context);
                return;
            }

            // Update the return type of the method directly

            var returnTypeConfig = MatchingConfigurationFor(methodReference.ReturnType);
            // Unlike the definition overrides, the reference's return type is matched as a whole,
            // not by element type, and no array wrapper is restored.
            if (returnTypeConfig != null)
            {
                ApplyUpdateIfNotInVerifyMode(() =>
                {
                    var newReturnType = ApplyTypeReferenceUpdating(returnTypeConfig, methodReference.ReturnType);
                    updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as return type of '{2}' in '{3}'.", methodReference.ReturnType.FullName,
                        newReturnType.FullName, methodReference, context.ReferenceSiteDetails());
                    methodReference.ReturnType = newReturnType;
                }, returnTypeConfig.ForceUpdateRound);
            }

            var declaringTypeConfig = MatchingConfigurationFor(methodReference.DeclaringType);
            if (declaringTypeConfig != null)
            {
                ApplyUpdateIfNotInVerifyMode(() =>
                {
                    var newDeclaringType = ApplyTypeReferenceUpdating(declaringTypeConfig, methodReference.DeclaringType);
                    updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the declaring type of '{2}' in '{3}'.", methodReference.DeclaringType.FullName,
                        newDeclaringType.FullName, methodReference,
                        context.ReferenceSiteDetails());
                    methodReference.DeclaringType = newDeclaringType;
                }, declaringTypeConfig.ForceUpdateRound);
            }

            base.Visit(methodReference, context);
        }

        protected override void Visit(PropertyDefinition propertyDefinition, Context context)
        {
            base.Visit(propertyDefinition, context);
            var config = MatchingConfigurationFor(propertyDefinition.PropertyType.GetElementType());
            if (config == null)
                return;

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var newPropertyType = FixArrayTypeIfNeeded(ApplyTypeReferenceUpdating(config, propertyDefinition.PropertyType), propertyDefinition.PropertyType);
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the property type of '{2}'.", propertyDefinition.PropertyType.FullName, newPropertyType.FullName,
                    propertyDefinition);
                propertyDefinition.PropertyType = newPropertyType;
            }, config.ForceUpdateRound);
        }

        protected override void Visit(ParameterDefinition parameterDefinition, Context context)
        {
            // Matched by element type, so a by-reference parameter such as ref Old also matches,
            // and ApplyTypeReferenceUpdating rebuilds it as ref New.
            var config = MatchingConfigurationFor(parameterDefinition.ParameterType.GetElementType());
            if (config == null)
            {
                base.Visit(parameterDefinition, context);
                return;
            }

            // Unlike the field and property overrides, the new type is resolved and imported
            // before the delegate is built rather than inside it.
            var newType = ApplyTypeReferenceUpdating(config, parameterDefinition.ParameterType);
            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var finalType = FixArrayTypeIfNeeded(newType, parameterDefinition.ParameterType);
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}' parameter type of {3}.", parameterDefinition.ParameterType.FullName,
                    finalType.FullName,
                    parameterDefinition.Name, parameterDefinition.Method);
                parameterDefinition.ParameterType = finalType;
            }, config.ForceUpdateRound);
        }

        protected override void Visit(VariableDefinition variableDefinition, Context context)
        {
            // Locals get the same element-type match and array restoration as parameters.
            var config = MatchingConfigurationFor(variableDefinition.VariableType.GetElementType());
            if (config == null)
            {
                base.Visit(variableDefinition, context);
                return;
            }

            var newType = ApplyTypeReferenceUpdating(config, variableDefinition.VariableType);
            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var finalType = FixArrayTypeIfNeeded(newType, variableDefinition.VariableType);
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as type of local variable in '{2}'.", variableDefinition.VariableType.FullName,
                    finalType.FullName, context.ReferenceSiteDetails());
                variableDefinition.VariableType = finalType;
            }, config.ForceUpdateRound);
        }

        protected override void Visit(GenericParameter genericParameter, Context context)
        {
            // Each constraint type is matched as a whole and stored back on the same constraint;
            // no base visit follows.
            for (var i = 0; i < genericParameter.Constraints.Count; i++)
            {
                var localConfig = MatchingConfigurationFor(genericParameter.Constraints[i].ConstraintType);
                if (localConfig == null)
                    continue;

                var currentIndex = i;
                ApplyUpdateIfNotInVerifyMode(() =>
                {
                    var newConstraint = ApplyTypeReferenceUpdating(localConfig, genericParameter.Constraints[currentIndex].ConstraintType);
                    updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in generic constraint of '{2}'.", genericParameter.Constraints[currentIndex].ConstraintType.FullName,
                        newConstraint.FullName, genericParameter.Owner.HumanReadableName());
                    genericParameter.Constraints[currentIndex].ConstraintType = newConstraint;
                }, localConfig.ForceUpdateRound);
            }
        }

        protected override void Visit(TypeReference typeReference, Context context)
        {
            // Only a type used as an instruction operand is handled here; every other role is left
            // to the dedicated overrides.
            if (context.Role != Role.OperandType)
                return;

            var config = MatchingConfigurationFor(typeReference);
            if (config == null)
                return;

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                // With the OperandType role, context.Data is the instruction holding the operand,
                // so the cast depends on the visitor passing it that way.
                var cilInstruction = (Instruction)context.Data;
                var reference = ApplyTypeReferenceUpdating(config, typeReference);
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}'.", typeReference.FullName, reference.FullName,
                    context.ReferenceSiteDetails());
                cilInstruction.Operand = reference;
            }, config.ForceUpdateRound);
        }

        private TypeReference ApplyTypeReferenceUpdating(TypeReferenceUpdateConfig config, TypeReference typeReference)
        {
            // The scope is chosen from the config target and the scope of the reference being
            // replaced.
            var scope = ResolveResolvingScope(config.Target, typeReference.Scope);
            var newReferenceType = config.Target.AsTypeReference(typeReference.Module, scope);
            // The target is built in the original's module and resolved to a definition; null
            // means that definition could not be found.
            var resolvedType = newReferenceType.Resolve();

            if (resolvedType == null)
            {
                updateContext.Listener.Log(LogLevel.Error, "Failed to resolve type '{0}' referenced in configuration: {1}", typeReference, config);
                // The original is returned unchanged, so callers store the same reference back,
                // and FixArrayTypeIfNeeded skips re-wrapping because its two arguments are equal.
                return typeReference;
            }

            var importedReference = updateContext.Assembly.MainModule.ImportReference(resolvedType);
            // Only by-reference wrapping is restored here: ref Old becomes ref New, while array
            // wrapping is left to FixArrayTypeIfNeeded.
            return !typeReference.IsByReference ? importedReference : importedReference.MakeByReferenceType();
        }

        /// <summary>
        /// Walks outward through declaring types and returns the first config whose source matches.
        /// For Outer/Inner with a config only for Outer, Inner fails, Outer matches, and a derived
        /// config maps source Outer/Inner to target Outer/Inner.
        /// </summary>
        private TypeReferenceUpdateConfig MatchingConfigurationFor(TypeReference type)
        {
            if (type == null)
                return null;

            // We create the reference spec as we iterate because IMetadataScope cannot be hashed.
            var other = type.AsReferenceSpec();
            var referenceSpec = other;
            var original = type;
            while (type != null && other != null)
            {
                // SingleOrDefault throws when more than one configured source matches the same
                // spec.
                var match = updateContext.Configuration.TypesToReplace.SingleOrDefault(c => c.Source.Matches(other));
                if (match != null)
                {
                    // Cutting the chain leaves only the part nested below the matched type, e.g.
                    // Inner for a match on Outer; on a first-pass match the spec is discarded.
                    referenceSpec.DeclaringType = null;
                    // When the type itself matched, original equals type and the config is
                    // returned as is; otherwise the nested remainder is appended under both source
                    // and target.
                    return original != type ? new TypeReferenceUpdateConfig(Concat(match.Source, referenceSpec), Concat(match.Target, referenceSpec)) : match;
                }

                type = type.DeclaringType;

                // Assigning back into old spec is still valid because we only inspect fields that we don't modify.
                referenceSpec = other;
                other = other.DeclaringType;
            }

            return null;
        }

        private TypeReferenceSpec Concat(TypeReferenceSpec root, TypeReferenceSpec remainder)
        {
            // Copies remainder, walks to its outermost declaring spec and hangs a copy of root
            // above it; root Ns.Outer with remainder Inner gives Ns.Outer/Inner.
            var newRoot = new TypeReferenceSpec(remainder);
            var current = newRoot;
            while (current.HasDeclaringType)
                current = current.DeclaringType;

            var other = new TypeReferenceSpec(root);
            current.DeclaringType = other;
            return newRoot;
        }

        /// <summary>
        /// Only single array wrapping is restored; the match was made on the element type, so the
        /// replacement must be re-wrapped, unless it is the original kept for an unresolved target.
        /// </summary>
        private TypeReference FixArrayTypeIfNeeded(TypeReference updatedType, TypeReference originalType)
        {
            // With original Old[] and updated New the result is New[]; with original Old it is New
            // as given.
            return !originalType.IsArray || updatedType == originalType ? updatedType : updatedType.MakeArrayType();
        }
    }
}
