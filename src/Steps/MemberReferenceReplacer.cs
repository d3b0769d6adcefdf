/*
 * Rewrites IL instructions whose method or field operands match a configured member-reference
 * replacement, walking the assembly through the visitor base class. Method operands are matched in
 * three tries: as a property accessor, as an event accessor, then as a plain method signature. A
 * simple rename on a non-generic reference swaps the operand at once. Any other method replacement
 * resolves a target type and a concrete method, then queues a post-processor that edits the
 * caller's body (pops, static calls, stack rebalancing, numeric conversions). Field operands are
 * renamed and retargeted in place. All steps share updateContext for configuration, logging, the
 * main module and the Cancel flag, and use the PostProcessors list for deferred IL edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class MemberReferenceReplacer : PostProcessAssemblyUpdaterStepBase
    {
        /// <summary>
        /// Read from the configuration on every access and used by every lookup below; subclasses
        /// can override it to supply a different set of replacements.
        /// </summary>
        protected virtual IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates
        {
            get { return updateContext.Configuration.MemberReferencesToReplace; }
        }

        /// <summary>
        /// Visits only the property's type, in a return-type context, and each custom attribute;
        /// accessor calls are rewritten where they appear as instruction operands.
        /// </summary>
        protected override void Visit(PropertyDefinition propertyDefinition, Context context)
        {
            base.VisitTypeReference(propertyDefinition.PropertyType, context.ReturnType(propertyDefinition));

            foreach (var cd in propertyDefinition.CustomAttributes)
                Visit(cd, context.Attribute(propertyDefinition));
        }

        protected override void Visit(EventDefinition eventDefinition, Context context)
        {
            base.VisitTypeReference(eventDefinition.EventType, context.ReturnType(eventDefinition));

            foreach (var cd in eventDefinition.CustomAttributes)
                Visit(cd, context.Attribute(eventDefinition));
        }

        /// <summary>
        /// Only references that are an instruction operand carry an Instruction in context.Data;
        /// references met in signatures or attributes are left alone.
        /// </summary>
        protected override void Visit(MethodReference methodReference, Context context)
        {
            var inst = context.Data as Instruction;
            if (inst == null)
                return;

            var replacement = MemberReferenceReplacementFor(methodReference);
            if (replacement == null)
                return;

            // Matching has already happened; the actual rewrite is passed to
            // ApplyUpdateIfNotInVerifyMode together with the configuration's ForceUpdateRound
            // value.
            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var newTargetMemberName = methodReference.FixMethodName(replacement.Target.MemberName);
                // Fast path: a non-generic-instance reference with a simple name replacement,
                // whose return type name equals the target element type name or whose target type
                // is a wildcard, is only renamed. No type resolution or IL restructuring happens,
                // because the operand is just swapped for a renamed clone.
                if (!methodReference.IsGenericInstance && replacement.IsSimpleNameReplacement() &&
                    (methodReference.ReturnType.Name == replacement.Target.ElementType.EntityName || replacement.Target.ElementType.IsWildcard()))
                {
                    var cloned = methodReference.CloneWithName(newTargetMemberName);
                    inst.Operand = cloned;
                    updateContext.Listener.Log(LogLevel.Info, "Member reference to '{0}' replaced with '{1}' in method '{2} ({3})'.",
                        methodReference.FullName, cloned.FullName, MethodBodyFrom(context).Method.FullName, inst);
                        return;
                }

                // Every other case needs the target type and a concrete replacement method
                // resolved against it.
                var resolvedTargetType = ResolvedTargetType(replacement, methodReference);
                var resolvedReplacement = ResolveReplacement(replacement, resolvedTargetType, methodReference);

                // Null here means either the target type failed to resolve, which also sets
                // updateContext.Cancel, or no matching member was found on it; the instruction is
                // left unchanged.
                if (resolvedReplacement == null)
                {
                    updateContext.Listener.Log(LogLevel.Error, "Failed to resolve replacement method {0} in{3}{1}{3}\t{2}",
                        replacement.Target, MethodBodyFrom(context).Method.FullName, MethodBodyFrom(context).Method.DebugInformation, Environment.NewLine);
                    return;
                }

                ApplyReplacement(methodReference, replacement, context, resolvedReplacement, inst);
            }, replacement.ForceUpdateRound);
        }

        /// <summary>
        /// SingleOrDefault throws InvalidOperationException if more than one configured replacement
        /// matches this field, so field configurations must not overlap.
        /// </summary>
        protected override void Visit(FieldReference fieldReference, Context context)
        {
            var inst = context.Data as Instruction;
            if (inst == null)
                return;

            var other = fieldReference.AsReferenceSpec();
            var replacement = ConfiguredUpdates.SingleOrDefault(c => c.Source.Matches(other));
            if (replacement == null)
                return;

            // Even after a spec match, the field's name must equal the configured source member
            // name exactly.
            if (fieldReference.Name != replacement.Source.MemberName)
                return;

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var newName = replacement.Target.MemberName;

                var resolvedTargetType = ResolvedTargetType(replacement, fieldReference);
                // The new reference keeps the original field type and takes only the new name and
                // the imported target declaring type. The operand is replaced at once, without
                // post-processing, because loading a field of the same type leaves the stack
                // unchanged.
                inst.Operand = new FieldReference(newName, fieldReference.FieldType, updateContext.Assembly.MainModule.ImportReference(resolvedTargetType));

                updateContext.Listener.Log(LogLevel.Info, "Field reference '{0}' replaced with '{1}' in method '{2} ({3})'.",
                        fieldReference.FullName, inst.Operand, MethodBodyFrom(context).Method.FullName, inst);

            }, replacement.ForceUpdateRound);
        }

        /// <summary>
        /// Property and event accessors are checked only when the declaring type resolves. If it
        /// does not, a warning is logged and matching falls through to the plain method signature.
        /// </summary>
        MemberReferenceReplacementConfig MemberReferenceReplacementFor(MethodReference methodReference)
        {
            var resolvedType = ResolveIgnoringAssemblyResolutionFailures(methodReference.DeclaringType);

            if (resolvedType != null)
            {
                var replacementConfig = MemberReferenceReplacementForProperty(methodReference, resolvedType)
                                        ?? MemberReferenceReplacementForEvent(methodReference, resolvedType);
                if (replacementConfig != null)
                    return replacementConfig;
            }
            else
            {
                updateContext.Listener.Log(LogLevel.Warning, "Failed to resolve type {0} while checking whether member {1} is a property/event",
                    methodReference.DeclaringType.FullName, methodReference.FullName);
            }

            // Works on the generic definition rather than an instantiation. A generic return type
            // is described by its parameter name alone, and each parameter by its generic name or
            // its full name with every "0..." removed. The boolean is true here and false in the
            // property and event specs.
            methodReference = methodReference.GetElementMethod();
            var method = new MemberReferenceSpec(methodReference.DeclaringType.AsReferenceSpec(), methodReference.Name,
                methodReference.ReturnType.IsGenericParameter ? new TypeReferenceSpec(null, null, methodReference.ReturnType.Name) : methodReference.ReturnType.AsReferenceSpec(),
                true,
                methodReference.Parameters.Select(p => p.ParameterType.IsGenericParameter ? p.ParameterType.Name : p.ParameterType.FullName.Replace("0...", string.Empty)).ToArray());

            // Records the definition's generic parameter names so that configurations with generic
            // arguments can match.
            if (methodReference.HasGenericParameters)
            {
                method.GenericArguments = methodReference.GenericParameters.Select(ga => ga.Name).ToList();
            }

            // Only method configurations are considered, and two matches make SingleOrDefault
            // throw.
            return ConfiguredUpdates.Where(c => c.Source.IsMethod).SingleOrDefault(c => c.Source.Matches(method));
        }

        /// <summary>
        /// Maps an accessor to its property by name: for example get_Position or set_Position finds
        /// the first property whose getter or setter has that name. The match is then done against
        /// non-method configurations using the property's own name and type.
        /// </summary>
        MemberReferenceReplacementConfig MemberReferenceReplacementForProperty(MethodReference method, TypeDefinition type)
        {
            var resolvedType = ResolveIgnoringAssemblyResolutionFailures(method.DeclaringType);
            if (resolvedType == null)
            {
                updateContext.Listener.Log(LogLevel.Warning, "Failed to resolve type {0} while checking whether member {1} is a property",
                    method.DeclaringType.FullName, method.FullName);
                return null;
            }

            var property = resolvedType.Properties.FirstOrDefault(p =>
                (p.GetMethod != null && p.GetMethod.Name == method.Name)
                || (p.SetMethod != null && p.SetMethod.Name == method.Name));
            if (property == null)
                return null;

            var propertyToFind = new MemberReferenceSpec(method.DeclaringType.AsReferenceSpec(), property.Name,
                property.PropertyType.AsReferenceSpec(), false);

            return ConfiguredUpdates.Where(c => !c.Source.IsMethod).SingleOrDefault(c => c.Source.Matches(propertyToFind));
        }

        /// <summary>
        /// Same as the property lookup, but it compares against add and remove methods on the
        /// already resolved type, so add_Clicked maps to the event Clicked.
        /// </summary>
        MemberReferenceReplacementConfig MemberReferenceReplacementForEvent(MethodReference method, TypeDefinition resolvedType)
        {
            var eventDefinition = resolvedType.Events.FirstOrDefault(e =>
                (e.AddMethod != null && e.AddMethod.Name == method.Name)
                || (e.RemoveMethod != null && e.RemoveMethod.Name == method.Name));
            if (eventDefinition == null)
                return null;

            var eventSpec = new MemberReferenceSpec(method.DeclaringType.AsReferenceSpec(), eventDefinition.Name,
                eventDefinition.EventType.AsReferenceSpec(), false);

            return ConfiguredUpdates.Where(c => !c.Source.IsMethod).SingleOrDefault(c => c.Source.Matches(eventSpec));
        }

        /// <summary>
        /// Validation runs at once and can throw, but the IL edits are queued in PostProcessors.
        /// The body's instruction list is therefore changed only when the post-processors run, not
        /// during the visit.
        /// </summary>
        protected virtual void ApplyReplacement(MethodReference methodReference, MemberReferenceReplacementConfig configuredReplacement, Context context, MethodReference replacement, Instruction inst)
        {
            var resolved = replacement.Resolve();
            ValidateReplacement(configuredReplacement, resolved);

            PostProcessors.Add(() =>
            {
                var body = MethodBodyFrom(context);
                var ilProcessor = body.GetILProcessor();

                // An instance call retargeted to a static method: the receiver already on the
                // stack is popped unless the replacement is an extension method, which takes the
                // receiver as its first argument.
                if (methodReference.HasThis && resolved.IsStatic)
                {
                    if (!resolved.IsExtensionMethod())
                        ilProcessor.InsertBefore(inst, Instruction.Create(OpCodes.Pop));

                    // The returned instruction may be a new one, so the following steps anchor on
                    // it rather than on the instruction that was visited.
                    inst = ReplaceInstanceMemberWithStatic(inst, ilProcessor, replacement);
                }
                else
                {
                    inst.Operand = updateContext.Assembly.MainModule.ImportReference(replacement);
                }

                // Runs after the operand swap so that a pop is inserted after the final call
                // instruction.
                RebalanceStackIfNeeded(methodReference, replacement, ilProcessor, inst);
                InjectNumericConversions(methodReference, configuredReplacement, body, inst);

                updateContext.Listener.Log(LogLevel.Info, "Member reference to '{0}' replaced with '{1}' in method '{2}'.",
                        methodReference.FullName, replacement.FullName, body.Method.FullName);
            });
        }

        /// <summary>
        /// Windows Runtime scopes are never resolved and give null. An AssemblyResolutionException
        /// becomes a warning plus null, while any other exception propagates to the caller.
        /// </summary>
        TypeDefinition ResolveIgnoringAssemblyResolutionFailures(TypeReference typeReference)
        {
            var scope = typeReference.Scope as AssemblyNameReference;
            if (scope?.IsWindowsRuntime == true)
                return null;

            try
            {
                return typeReference.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                updateContext.Listener.Log(LogLevel.Warning, "Failed to resolve assembly {0} when resolving type {1}.", scope.FullName, typeReference.FullName);
                return null;
            }
        }

        /// <summary>
        /// When the original returned void but the replacement returns a value, the extra value is
        /// popped right after the call so the stack matches what the following code expects.
        /// </summary>
        void RebalanceStackIfNeeded(MethodReference methodReference, MethodReference resolvedReplacement, ILProcessor il, Instruction insertPoint)
        {
            var voidType = updateContext.Assembly.MainModule.TypeSystem.Void;
            if (methodReference.ReturnType.FullName == voidType.FullName &&
                resolvedReplacement.ReturnType.FullName != voidType.FullName)
            {
                il.InsertAfter(insertPoint, Instruction.Create(OpCodes.Pop));
            }
        }

        /// <summary>
        /// For ldftn a ldnull is inserted as the delegate target. Combined with the earlier pop,
        /// ldarg.0; ldftn Inst; newobj becomes ldarg.0; pop; ldnull; ldftn Static; newobj. Any
        /// other opcode is replaced by a fresh call instruction.
        /// </summary>
        Instruction ReplaceInstanceMemberWithStatic(Instruction inst, ILProcessor ilProcessor, MethodReference resolvedTarget)
        {
            if (inst.OpCode == OpCodes.Ldftn)
            {
                ilProcessor.InsertBefore(inst, Instruction.Create(OpCodes.Ldnull));
                inst.Operand = updateContext.Assembly.MainModule.ImportReference(resolvedTarget);
            }
            else
            {
                var call = Instruction.Create(OpCodes.Call, updateContext.Assembly.MainModule.ImportReference(resolvedTarget));
                ilProcessor.Replace(inst, call);
                inst = call;
            }

            return inst;
        }

        /// <summary>
        /// Skipped for wildcard target types, since no concrete element type is known to convert
        /// to.
        /// </summary>
        protected void InjectNumericConversions(MethodReference methodReference, MemberReferenceReplacementConfig replacement, MethodBody caller, Instruction inst)
        {
            if (replacement.Target.ElementType.IsWildcard())
                return;

            ImplicitNumericConversionUpdater.InjectConversionsIfRequired(updateContext,
                caller,
                replacement,
                inst,
                methodReference,
                replacement.Target.ElementType.FullyQualifiedName);
        }

        /// <summary>
        /// Requires the parent context to hold a MethodDefinition; any other data makes the cast
        /// throw.
        /// </summary>
        protected static MethodBody MethodBodyFrom(Context context)
        {
            return ((MethodDefinition)context.Parent.Data).Body;
        }

        /// <summary>
        /// Throws for an instance replacement declared on a type other than the configured target
        /// type when that target type name is not blank. Static replacements and replacements on
        /// the configured type pass.
        /// </summary>
        private void ValidateReplacement(MemberReferenceReplacementConfig configuredReplacement, MethodDefinition replacement)
        {
            if (!replacement.IsStatic && replacement.DeclaringType.FullName != configuredReplacement.Target.DeclaringType.FullyQualifiedName &&
                !string.IsNullOrWhiteSpace(configuredReplacement.Target.DeclaringType.EntityName))
            {
                throw new Exception(string.Format("Non static member replacement ('{0}') is not supported in current version.", configuredReplacement.Target));
            }
        }

        TypeDefinition ResolvedTargetType(MemberReferenceReplacementConfig replacement, MemberReference originalMember)
        {
            var scope = ResolveResolvingScope(replacement.Target.DeclaringType, originalMember.DeclaringType.Scope);
            // A simple name replacement keeps the source declaring type, possibly updated through
            // the configuration, while other replacements use the configured target declaring
            // type.
            var newDeclaringType = replacement.IsSimpleNameReplacement() ? replacement.UpdatedSourceTypeReference(updateContext.Configuration) : replacement.Target.DeclaringType;
            var newTypeReference = newDeclaringType.AsTypeReference(originalMember.Module, scope);

            return ResolveTypeDefinition(newTypeReference);
        }

        /// <summary>
        /// On failure it logs an error and sets updateContext.Cancel, then returns null, which
        /// callers treat as "no replacement".
        /// </summary>
        private TypeDefinition ResolveTypeDefinition(TypeReference typeReference)
        {
            var resolvedType = typeReference.Resolve();
            if (resolvedType != null)
                return resolvedType;

            updateContext.Listener.Log(LogLevel.Error, "Failed to resolve type '{0}'", typeReference.FullName);
            updateContext.Cancel = true;
            return null;
        }

        /// <summary>
        /// Tries, in order: a property matching the target, giving the setter if the original
        /// returns void and otherwise the getter; a matching event, giving add or remove to mirror
        /// the original; a generic method; and finally a plain method built from the configuration.
        /// The plain method is imported and resolved, so a signature with no matching definition
        /// yields null.
        /// </summary>
        MethodReference ResolveReplacement(MemberReferenceReplacementConfig replacement, TypeDefinition resolvedTargetType, MethodReference originalMethod)
        {
            if (resolvedTargetType == null)
                return null;

            var property = resolvedTargetType.Properties.SingleOrDefault(p => replacement.Target.Matches(p.AsReferenceSpec()));
            if (property != null)
            {
                return originalMethod.ReturnType == TypeSystem.Void ? property.SetMethod : property.GetMethod;
            }

            var eventDefinition = resolvedTargetType.Events.SingleOrDefault(p => replacement.Target.Matches(p.AsReferenceSpec()));
            if (eventDefinition != null)
            {
                return originalMethod.IsEventAddMethod() ? eventDefinition.AddMethod : eventDefinition.RemoveMethod;
            }

            var newName = replacement.Target.MemberName;
            if (replacement.Target.HasGenericArguments)
            {
                return ResolveGenericMethod(replacement, resolvedTargetType, originalMethod, newName);
            }

            // HasThis is true if any same-named method on the target type is an instance method,
            // so it is not chosen by exact overload.
            var reference = new MethodReference(newName, originalMethod.ReturnType, resolvedTargetType) { HasThis = resolvedTargetType.Methods.Any(m => m.Name == newName && m.HasThis) };
            AddParametersToReference(reference, originalMethod, replacement, resolvedTargetType);
            SetReturnType(reference, replacement, resolvedTargetType, originalMethod);

            var imported = updateContext.Assembly.MainModule.ImportReference(reference);
            return imported.Resolve();
        }

        /// <summary>
        /// Applies the first TypesToReplace mapping whose source matches. If the original is an
        /// array, the mapped target is made into an array too; unmapped types come back unchanged.
        /// </summary>
        private TypeReference ResolvePossibleMappedType(TypeReference typeReference, TypeDefinition scope)
        {
            var typeSpec = typeReference.AsReferenceSpec();
            var mapping = updateContext.Configuration.TypesToReplace.FirstOrDefault(c => c.Source.Matches(typeSpec));
            if (mapping == null) return typeReference;

            var targetType = mapping.Target;
            if (typeReference.IsArray) {
                targetType = targetType.MakeArray ();
            }
            return TypeReferenceFor(targetType, scope);
        }

        /// <summary>
        /// The return type starts as void as a placeholder. Generic parameters must be added before
        /// SetReturnType, because ReturnTypeFor may index them.
        /// </summary>
        MethodReference ResolveGenericMethod(MemberReferenceReplacementConfig replacement, TypeDefinition resolvedTargetType, MethodReference originalMethod, string newName)
        {
            var reference = new MethodReference(newName, updateContext.Assembly.MainModule.TypeSystem.Void, resolvedTargetType) { HasThis = resolvedTargetType.Methods.Any(m => m.Name == newName && m.HasThis) };
            AddGenericArgumentsTo(reference, replacement.Target.GenericArguments);
            SetReturnType(reference, replacement, resolvedTargetType, originalMethod);

            AddParametersToReference(reference, originalMethod, replacement, resolvedTargetType);
            return MakeGenericInstanceMethod(reference, originalMethod);
        }

        GenericInstanceMethod MakeGenericInstanceMethod(MethodReference method, MethodReference originalMethod)
        {
            var imported = updateContext.Assembly.MainModule.ImportReference(method).Resolve();
            if (imported == null)
                return null;

            var genericResult = new GenericInstanceMethod(imported);
            // The original must be a generic instance here; any other reference makes the cast
            // throw InvalidCastException.
            var originalGenericMethod = (GenericInstanceMethod)originalMethod;
            foreach (var arg in originalGenericMethod.GenericArguments)
            {
                genericResult.GenericArguments.Add(arg);
            }

            return genericResult;
        }

        void SetReturnType(MethodReference method, MemberReferenceReplacementConfig update, TypeDefinition resolvedTargetType, IMethodSignature originalMethod)
        {
            var targetReturnType = update.Target.ElementType;
            method.ReturnType = ReturnTypeFor(method, update, resolvedTargetType, originalMethod, targetReturnType);
        }

        /// <summary>
        /// A generic return type is mapped to one of the new method's generic parameters. With
        /// target arguments ["T","U"] and element type "U" the index is 1, and a wildcard element
        /// type reuses the original parameter's position. Arrays keep their arrayness, and
        /// non-generic returns go through type mapping.
        /// </summary>
        private TypeReference ReturnTypeFor(MethodReference method, MemberReferenceReplacementConfig update, TypeDefinition resolvedTargetType, IMethodSignature originalMethod, TypeReferenceSpec targetReturnType)
        {
            var elementReturnType = originalMethod.ReturnType.GetElementType() ?? originalMethod.ReturnType;
            if (elementReturnType.IsGenericParameter)
            {
                var source = update.Target;
                int index = !source.ElementType.IsWildcard() ? source.GenericArguments.IndexOf(source.ElementType.EntityName) : ((GenericParameter)elementReturnType).Position;
                var gp = method.GenericParameters[index];
                if (originalMethod.ReturnType.IsArray)
                    return gp.MakeArrayType();
                return gp;
            }
            return ResolvePossibleMappedType(targetReturnType.IsWildcard() ? originalMethod.ReturnType : TypeReferenceFor(targetReturnType, resolvedTargetType), resolvedTargetType);
        }

        /// <summary>
        /// The generic parameters are owned by the reference and keep the configuration's order,
        /// which the positional lookups in ReturnTypeFor rely on.
        /// </summary>
        static void AddGenericArgumentsTo(MethodReference reference, IEnumerable<string> genericArguments)
        {
            var genericParameters = genericArguments.Select(name => new GenericParameter(name, reference));
            foreach (var gp in genericParameters)
                reference.GenericParameters.Add(gp);
        }

        /// <summary>
        /// Example: Foo.M(int) replaced by a static Ext.M(Foo,int) gives config types
        /// ["Foo","System.Int32"]. That is one more than the originals and starts with "Foo", so a
        /// Foo parameter is added first and the rest are paired by index. The reverse case drops
        /// the original's leading parameter instead.
        /// </summary>
        void AddParametersToReference(MethodReference reference, MethodReference originalMethod, MemberReferenceReplacementConfig replacement, TypeDefinition resolvedTargetType)
        {
            if (replacement.Target.HasSameParameterListAsOriginal())
            {
                CopyParameters(originalMethod, reference, resolvedTargetType);
                return;
            }

            var paramTypes = replacement.Target.ParameterTypes.ToList();
            var originalParams = originalMethod.Parameters.ToList();

            if (IsInstanceMethodBeingReplacedWithExtensionMethod(originalMethod, paramTypes, originalParams))
            {
                reference.Parameters.Add(ParameterDefinitionFor(paramTypes[0], resolvedTargetType, originalMethod.DeclaringType));
                paramTypes.RemoveAt(0);
            }

            if (IsExtensionMethodBeingReplacedWithInstanceMethod(originalMethod, paramTypes, originalParams, resolvedTargetType))
            {
                originalParams.RemoveAt(0);
            }

            for (int i = 0; i < paramTypes.Count; i++)
            {
                var originalParamType = originalParams[i].ParameterType;
                // An original generic parameter becomes the reference's first generic parameter.
                // Otherwise the configured type is used, falling back to the original type for
                // wildcards.
                var pd =  originalParamType.IsGenericParameter ? new ParameterDefinition(reference.GenericParameters[0]) : ParameterDefinitionFor(paramTypes[i], resolvedTargetType, originalParamType);
                reference.Parameters.Add(pd);
            }
        }

        static bool IsInstanceMethodBeingReplacedWithExtensionMethod(MethodReference originalMethod, List<string> paramTypes, List<ParameterDefinition> originalParams)
        {
            return originalMethod.HasThis && paramTypes.Count == originalParams.Count + 1 && paramTypes[0] == originalMethod.DeclaringType.FullName;
        }

        static bool IsExtensionMethodBeingReplacedWithInstanceMethod(MethodReference originalMethod, List<string> paramTypes, List<ParameterDefinition> originalParams, TypeDefinition resolvedTargetType)
        {
            return !originalMethod.HasThis && paramTypes.Count + 1 == originalParams.Count && originalMethod.Parameters[0].ParameterType.FullName == resolvedTargetType.FullName;
        }

        void CopyParameters(MethodReference from, MethodReference to, TypeDefinition resolvedTargetType)
        {
            foreach (var param in @from.Parameters)
            {
                to.Parameters.Add(new ParameterDefinition(ResolvePossibleMappedType(param.ParameterType, resolvedTargetType)));
            }
        }

        /// <summary>
        /// A wildcard type name keeps the original parameter type instead of resolving anything.
        /// </summary>
        ParameterDefinition ParameterDefinitionFor(string typeName, TypeDefinition resolutionScope, TypeReference originalParamType)
        {
            var typeSpec = ReferenceParser.ParseType(typeName);
            var type = !typeSpec.IsWildcard() ? TypeReferenceFor(typeSpec, resolutionScope) : originalParamType;
            return new ParameterDefinition(type);
        }

        /// <summary>
        /// A spec naming a defining assembly is scoped to the assembly reference of that name in
        /// the resolution scope's module, or to null if none exists. Otherwise the resolution
        /// scope's own scope is used, and array specs are wrapped after resolution.
        /// </summary>
        TypeReference TypeReferenceFor(TypeReferenceSpec typeSpec, TypeDefinition resolutionScope)
        {
            var scope = !string.IsNullOrWhiteSpace(typeSpec.DefiningAssembly) ?
                resolutionScope.Module.AssemblyReferences.FirstOrDefault(ar => ar.Name == typeSpec.DefiningAssembly) : resolutionScope.Scope;

            TypeReference resolvedType = ResolveTypeDefinition(typeSpec.AsTypeReference(updateContext.Assembly.MainModule, scope));
            return typeSpec.IsArray ? resolvedType.MakeArrayType() : resolvedType;
        }
    }
}
