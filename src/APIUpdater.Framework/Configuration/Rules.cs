using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
    public interface IUpdateStepConfig
    {
        bool ForceUpdateRound { get; }
    }

    public class TypeReferenceUpdateConfig : UpdateStepConfig<TypeReferenceSpec, TypeReferenceSpec>
    {
        public TypeReferenceUpdateConfig(TypeReferenceSpec source, TypeReferenceSpec target) : base(source, target)
        {
        }
    }

    /// <summary>
    /// Moves a type into the namespace Target, keeping its name; in NewAssemblyName when
    /// IsInDifferentAssembly.
    /// </summary>
    public class MoveToNamespaceConfig : UpdateStepConfig<TypeReferenceSpec, string>
    {
        public MoveToNamespaceConfig(TypeReferenceSpec source, string targetNamespace, string newAssemblyName) : base(source, targetNamespace)
        {
            NewAssemblyName = newAssemblyName;
        }

        public string NewAssemblyName { get; private set; }

        public bool IsInDifferentAssembly
        {
            get { return NewAssemblyName != Source.DefiningAssembly; }
        }
    }

    public class MemberReferenceReplacementConfig : UpdateStepConfig<MemberReferenceSpec, MemberReferenceSpec>
    {
        public MemberReferenceReplacementConfig(MemberReferenceSpec source, MemberReferenceSpec target) : base(source, target)
        {
        }

        /// <summary>
        /// Only the name changes: same declaring type, same parameters, no generic arguments.
        /// </summary>
        public bool IsSimpleNameReplacement()
        {
            return Target.DeclaringType.ToString() == Source.DeclaringType.ToString() && !Target.HasGenericArguments && Target.HasSameParameterListAsOriginal();
        }

        /// <summary>
        /// The source's declaring type, or what a type rule replaces it with.
        /// </summary>
        public TypeReferenceSpec UpdatedSourceTypeReference(IConfigurationProvider configuration)
        {
            var typeUpdate = configuration.TypesToReplace.FirstOrDefault(c => c.Source.Matches(Source.DeclaringType));
            return typeUpdate != null ? typeUpdate.Target : Source.DeclaringType;
        }
    }

    /// <summary>
    /// The member keeps its name and now has the type Target.
    /// </summary>
    public class ImplicitlyConvertibleMemberTypeChangeConfig : UpdateStepConfig<MemberReferenceSpec, TypeReference>
    {
        public ImplicitlyConvertibleMemberTypeChangeConfig(MemberReferenceSpec source, TypeReference targetType) : base(source, targetType)
        {
        }

        public TypeReference TargetType
        {
            get { return Target; }
        }
    }

    public class MemberReferenceRemovalConfig : UpdateStepConfig<MemberReferenceSpec, string>
    {
        public MemberReferenceRemovalConfig(MemberReferenceSpec source) : base(source, "*")
        {
        }
    }

    /// <summary>
    /// The method keeps its name and loses the parameters at the indices in Removals.
    /// </summary>
    public class MethodSignatureChangeConfig : UpdateStepConfig<MemberReferenceSpec, MemberReferenceSpec>
    {
        public MethodSignatureChangeConfig(MemberReferenceSpec source, MemberReferenceSpec target, IEnumerable<int> removals) : base(source, target)
        {
            Removals = removals.ToList();
        }

        public IEnumerable<int> Removals { get; private set; }
    }
}
