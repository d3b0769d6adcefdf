using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Data;
using APIUpdater.Framework.Util;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// The rules come from the API assemblies themselves: an obsolete type or member whose message
    /// ends in "-> TARGET" declares a rule with the decorated type or member as its source.
    /// </summary>
    public static class DefaultConfiguration
    {
        /// <summary>
        /// A provider with no rules, a new one each time.
        /// </summary>
        public static IConfigurationProvider Provider
        {
            get { return new ConfigurationProvider(); }
        }

        /// <summary>
        /// Adds to the defaults the rules that each of the configuration assemblies declares.
        /// </summary>
        public static IConfigurationProvider ComputeConfigurationProvider(this IEnumerable<string> configurationAssemblies, IConfigurationProvider defaults)
        {
            foreach (var path in configurationAssemblies)
            {
                using (var assembly = AssemblyDefinition.ReadAssembly(path))
                {
                    foreach (var type in assembly.MainModule.GetTypes())
                    {
                        var target = RuleTarget(type);
                        if (target != null)
                            AddTypeRule(type.AsReferenceSpec(), target, defaults);

                        var members = type.Methods.Cast<IMemberDefinition>().Concat(type.Fields).Concat(type.Properties).Concat(type.Events);
                        foreach (var member in members)
                        {
                            target = RuleTarget(member);
                            if (target != null)
                                AddMemberRule(member, target, defaults);
                        }
                    }
                }
            }

            return defaults;
        }

        // The text after the last "->" of the obsolete message, or null where there is none.
        private static string RuleTarget(ICustomAttributeProvider member)
        {
            var obsolete = member.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == typeof(ObsoleteAttribute).FullName && a.HasConstructorArguments);
            var message = obsolete != null ? obsolete.ConstructorArguments[0].Value as string : null;
            var arrow = message != null ? message.LastIndexOf("->", StringComparison.Ordinal) : -1;
            return arrow < 0 ? null : message.Substring(arrow + 2).Trim();
        }

        private static void AddTypeRule(TypeReferenceSpec source, string text, IConfigurationProvider configuration)
        {
            var parsed = ReferenceParser.ParseType(text);
            var target = new TypeReferenceSpec(parsed.DefiningAssembly ?? source.DefiningAssembly, parsed.Namespace ?? source.Namespace, parsed.EntityName);
            if (target.EntityName == source.EntityName)
                configuration.MoveToNamespace.Add(new MoveToNamespaceConfig(source, target.Namespace, target.DefiningAssembly));
            else
                configuration.TypesToReplace.Add(new TypeReferenceUpdateConfig(source, target));
        }

        private static void AddMemberRule(IMemberDefinition member, string text, IConfigurationProvider configuration)
        {
            var method = member as MethodDefinition;
            var source = method != null ? method.AsReferenceSpec(ReferenceParserOptions.None)
                : member is FieldDefinition ? ((FieldDefinition) member).AsReferenceSpec()
                : member is PropertyDefinition ? ((PropertyDefinition) member).AsReferenceSpec()
                : ((EventDefinition) member).AsReferenceSpec();

            if (text == "*")
            {
                configuration.MemberReferencesToRemove.Add(new MemberReferenceRemovalConfig(source));
                return;
            }

            var primitive = CecilExtensions.CoreType(member.DeclaringType.Module, ReferenceParser.ParseType(text));
            if (primitive != null && primitive.IsPrimitive)
            {
                configuration.ImplicitlyConvertibleMemberTypesToChange.Add(new ImplicitlyConvertibleMemberTypeChangeConfig(source, primitive));
                return;
            }

            var target = ReferenceParser.ParseMember(text);
            var targetType = target.DeclaringType;
            // No type: the source's declaring type; a bare type name: the source's namespace.
            target.DeclaringType = targetType == null ? source.DeclaringType
                : targetType.Namespace == null ? new TypeReferenceSpec(targetType.DefiningAssembly, source.DeclaringType.Namespace, targetType.EntityName)
                : targetType;
            // No parentheses: the same kind of member as the source, with the same parameters.
            if (target.HasSameParameterListAsOriginal())
                target.IsMethod = source.IsMethod;

            var rule = new MemberReferenceReplacementConfig(source, target);
            var removals = method != null && target.MemberName == source.MemberName ? Removals(source, target) : null;
            if (member is PropertyDefinition && target.HasGenericArguments)
                configuration.PropertyGetsToGenericMethods.Add(rule);
            else if (method != null && target.HasGenericArguments && source.ParameterTypes.Contains(typeof(string).FullName))
                configuration.StringBasedMethodReplacements.Add(rule);
            else if (method != null && IsRetarget(method, target))
                configuration.MethodRetargets.Add(rule);
            else if (removals != null)
                configuration.MethodSignatureChanges.Add(new MethodSignatureChangeConfig(source, target, removals));
            else
                configuration.MemberReferencesToReplace.Add(rule);
        }

        // An instance method that becomes a method of its first parameter's type, taking the source's type first.
        private static bool IsRetarget(MethodDefinition source, MemberReferenceSpec target)
        {
            return source.HasThis && source.HasParameters && !target.HasSameParameterListAsOriginal() && target.ParameterTypes.Count > 0
                   && target.DeclaringType.FullyQualifiedName == source.Parameters[0].ParameterType.FullName
                   && target.ParameterTypes[0] == source.DeclaringType.FullName;
        }

        // The indices of the source's parameters that the target leaves out, keeping the others in
        // order; null unless the target leaves out some and adds none.
        private static List<int> Removals(MemberReferenceSpec source, MemberReferenceSpec target)
        {
            if (target.HasSameParameterListAsOriginal() || target.ParameterTypes.Count >= source.ParameterTypes.Count)
                return null;

            var removals = new List<int>();
            var kept = 0;
            for (var i = 0; i < source.ParameterTypes.Count; i++)
            {
                if (kept < target.ParameterTypes.Count && source.ParameterTypes[i] == target.ParameterTypes[kept])
                    kept++;
                else
                    removals.Add(i);
            }

            return kept == target.ParameterTypes.Count ? removals : null;
        }
    }
}
