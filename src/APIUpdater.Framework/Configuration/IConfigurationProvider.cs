using System.Collections.Generic;

namespace APIUpdater.Framework.Configuration
{
    public enum APIUpdaterType
    {
        StandaloneApplication
    }

    /// <summary>
    /// The rules of an update, one list for each kind of step.
    /// </summary>
    public interface IConfigurationProvider
    {
        APIUpdaterType Target { get; set; }

        IList<MoveToNamespaceConfig> MoveToNamespace { get; }

        IList<TypeReferenceUpdateConfig> TypesToReplace { get; }

        IList<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; }

        IList<MemberReferenceReplacementConfig> MethodRetargets { get; }

        // A property's getter becomes a generic method instantiated with the target's type arguments.
        IList<MemberReferenceReplacementConfig> PropertyGetsToGenericMethods { get; }

        // A method taking a type's name as a string becomes a generic method of that type.
        IList<MemberReferenceReplacementConfig> StringBasedMethodReplacements { get; }

        IList<MemberReferenceRemovalConfig> MemberReferencesToRemove { get; }

        IList<ImplicitlyConvertibleMemberTypeChangeConfig> ImplicitlyConvertibleMemberTypesToChange { get; }

        IList<MethodSignatureChangeConfig> MethodSignatureChanges { get; }
    }
}
