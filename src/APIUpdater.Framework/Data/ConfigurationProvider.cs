/*
 * Holds the rules of an update, with one list for each kind of step. Each list is created empty
 * with the provider and is never replaced, so callers such as the default configuration add their
 * rules to these lists in place. Target is left at its default, StandaloneApplication, the enum's
 * only value.
 */
using System.Collections.Generic;
using APIUpdater.Framework.Configuration;

namespace APIUpdater.Framework.Data
{
    public class ConfigurationProvider : IConfigurationProvider
    {
        public APIUpdaterType Target { get; set; }

        /// <summary>
        /// The properties are get-only, but the lists can be changed, and each access returns the
        /// same list.
        /// </summary>
        public IList<MoveToNamespaceConfig> MoveToNamespace { get; } = new List<MoveToNamespaceConfig>();

        public IList<TypeReferenceUpdateConfig> TypesToReplace { get; } = new List<TypeReferenceUpdateConfig>();

        public IList<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; } = new List<MemberReferenceReplacementConfig>();

        public IList<MemberReferenceReplacementConfig> MethodRetargets { get; } = new List<MemberReferenceReplacementConfig>();

        public IList<MemberReferenceReplacementConfig> PropertyGetsToGenericMethods { get; } = new List<MemberReferenceReplacementConfig>();

        public IList<MemberReferenceReplacementConfig> StringBasedMethodReplacements { get; } = new List<MemberReferenceReplacementConfig>();

        public IList<MemberReferenceRemovalConfig> MemberReferencesToRemove { get; } = new List<MemberReferenceRemovalConfig>();

        public IList<ImplicitlyConvertibleMemberTypeChangeConfig> ImplicitlyConvertibleMemberTypesToChange { get; } = new List<ImplicitlyConvertibleMemberTypeChangeConfig>();

        public IList<MethodSignatureChangeConfig> MethodSignatureChanges { get; } = new List<MethodSignatureChangeConfig>();
    }
}
