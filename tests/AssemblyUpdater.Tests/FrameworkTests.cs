/*
 * Unit tests of the framework's parsing, matching, rule-reading and logging parts, run against
 * text specs or the UnityEngine.dll in the test output folder. ReferenceParser turns text into
 * type and member specs. The Matches tests compare specs read from Cecil definitions with
 * hand-built ones. ComputeConfigurationProvider reads the API's rules into the provider's lists,
 * one list per kind of change. The logging test captures Console.Out to check the level threshold,
 * and restores it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Xunit;

namespace AssemblyUpdater.Tests
{
    public class FrameworkTests
    {
        /// <summary>
        /// The API assembly that the member-spec, accessor and configuration tests read their
        /// definitions and rules from.
        /// </summary>
        static readonly string EngineApi = Path.Combine(AppContext.BaseDirectory, "UnityEngine.dll");

        /// <summary>
        /// Each row gives the input text, the expected defining assembly, namespace and entity
        /// name, and the text ToString must give back. A leading "[Asm] " sets the assembly. The
        /// nested "Ns.Outer/Inner" has an empty namespace and the inner name. The array keeps
        /// "Int32" as its name but renders "[]". A bare name has a null namespace, unlike the
        /// nested case's empty one.
        /// </summary>
        [Theory]
        [InlineData("UnityEngine.GameObject", null, "UnityEngine", "GameObject", "UnityEngine.GameObject")]
        [InlineData("[EngineModule] UnityEngine.Physics.Collider", "EngineModule", "UnityEngine.Physics", "Collider", "[EngineModule] UnityEngine.Physics.Collider")]
        [InlineData("Ns.Outer/Inner", null, "", "Inner", "Ns.Outer/Inner")]
        [InlineData("System.Int32[]", null, "System", "Int32", "System.Int32[]")]
        [InlineData("Sprite", null, null, "Sprite", "Sprite")]
        [InlineData("[*] *", "*", null, "*", "[*] *")]
        public void ParseType_ReadsEachForm(string text, string assembly, string @namespace, string name, string rendered)
        {
            var spec = ReferenceParser.ParseType(text);

            Assert.Equal(assembly, spec.DefiningAssembly);
            Assert.Equal(@namespace, spec.Namespace);
            Assert.Equal(name, spec.EntityName);
            // In every row the rendered text equals the input, so parsing and printing round-trip.
            Assert.Equal(rendered, spec.ToString());
        }

        [Fact]
        public void ParseMember_ReadsTypeGenericArgumentsAndParameterLists()
        {
            // The generic list and the parameter list are split off the member name, and "[Asm]
            // Ns.Type" is left as the declaring type. The parentheses make it a method. No return
            // type is named, so its element type is the wildcard.
            var full = ReferenceParser.ParseMember("[Asm] Ns.Type.Create<T, U>(System.Int32, Ns.Other[])");
            Assert.Equal("[Asm] Ns.Type", full.DeclaringType.ToString());
            Assert.Equal("Create", full.MemberName);
            Assert.Equal(new[] { "T", "U" }, full.GenericArguments);
            Assert.Equal(new[] { "System.Int32", "Ns.Other[]" }, full.ParameterTypes);
            Assert.True(full.IsMethod);
            Assert.True(full.ElementType.IsWildcard());

            // A bare name has no declaring type and, without parentheses, is not a method; having
            // no parameter list, it keeps the original's.
            var bare = ReferenceParser.ParseMember("Redraw");
            Assert.Null(bare.DeclaringType);
            Assert.False(bare.IsMethod);
            Assert.True(bare.HasSameParameterListAsOriginal());

            // Empty parentheses give an empty parameter list, unlike the bare name. "(*)" gives
            // one wildcard entry, which the member-match test treats as any list.
            Assert.Empty(ReferenceParser.ParseMember("Flush()").ParameterTypes);
            Assert.Equal(new[] { "*" }, ReferenceParser.ParseMember("Flush(*)").ParameterTypes);
        }

        [Fact]
        public void TypeSpecMatches_HonoursWildcardsAssembliesNestingAndArrays()
        {
            var gameObject = ReferenceParser.ParseType("[UnityEngine] UnityEngine.GameObject");

            // A spec with no assembly, or with "[*]", matches the assembly-qualified GameObject.
            Assert.True(gameObject.Matches(ReferenceParser.ParseType("UnityEngine.GameObject")));
            Assert.True(gameObject.Matches(ReferenceParser.ParseType("[*] UnityEngine.GameObject")));
            Assert.True(gameObject.Matches(TypeReferenceSpec.Wildcard));
            // A different assembly, namespace, array form, or outer type of a nested type each
            // prevent a match.
            Assert.False(gameObject.Matches(ReferenceParser.ParseType("[Other] UnityEngine.GameObject")));
            Assert.False(gameObject.Matches(ReferenceParser.ParseType("Other.GameObject")));
            Assert.False(gameObject.Matches(gameObject.MakeArray()));
            Assert.False(ReferenceParser.ParseType("A/GameObject").Matches(ReferenceParser.ParseType("B/GameObject")));
        }

        [Fact]
        public void MemberSpecMatches_ComparesParametersUnlessAnyAndGenericParametersByPosition()
        {
            // The spec is read from a real definition; the using disposes the module when done.
            using (var module = ModuleDefinition.ReadModule(EngineApi))
            {
                var type = module.GetType("UnityEngine.GameObject");
                // Configure has more than one overload, so the one with three parameters is picked
                // by count.
                var configure = type.Methods.First(m => m.Name == "Configure" && m.Parameters.Count == 3).AsReferenceSpec();
                var declaringType = type.AsReferenceSpec();
                var anyInt = TypeReferenceSpec.Wildcard;

                // Parameter types are compared in order. The full Int32, String, Boolean list
                // matches. Dropping String fails. A single "*" matches any list.
                Assert.True(configure.Matches(new MemberReferenceSpec(declaringType, "Configure", anyInt, true, "System.Int32", "System.String", "System.Boolean")));
                Assert.False(configure.Matches(new MemberReferenceSpec(declaringType, "Configure", anyInt, true, "System.Int32", "System.Boolean")));
                Assert.True(configure.Matches(new MemberReferenceSpec(declaringType, "Configure", anyInt, true, "*")));

                // A reference from another module names the method's generic parameter by position.
                var getComponent = type.Methods.Single(m => m.Name == "GetComponent").AsReferenceSpec();
                // The definition's own element type reads as "!!0", the form a reference from
                // another module uses for the method's first generic parameter.
                Assert.Equal("!!0", getComponent.ElementType.EntityName);
                // Generic arguments are compared by position, so "!!0" on both sides matches.
                Assert.True(getComponent.Matches(new MemberReferenceSpec(declaringType, "GetComponent", new TypeReferenceSpec(null, null, "!!0"), true) { GenericArguments = { "!!0" } }));
            }
        }

        [Fact]
        public void AsReferenceSpec_ReadsAnAccessorAsItsPropertyUnlessOptionsAreNone()
        {
            using (var module = ModuleDefinition.ReadModule(EngineApi))
            {
                // get_Title is the compiler-made getter of the Title property.
                var getter = module.GetType("UnityEngine.GameObject").Methods.Single(m => m.Name == "get_Title");

                // By default an accessor reads as its property: not a method, and named Title.
                // ReferenceParserOptions.None keeps the raw accessor name.
                Assert.False(getter.AsReferenceSpec().IsMethod);
                Assert.Equal("Title", getter.AsReferenceSpec().MemberName);
                Assert.Equal("get_Title", getter.AsReferenceSpec(ReferenceParserOptions.None).MemberName);
            }
        }

        [Fact]
        public void ComputeConfigurationProvider_PutsEachRuleOfTheApiInItsList()
        {
            // The API's rules are read on top of DefaultConfiguration.Provider. Each block below
            // checks the one rule it expects in a given list.
            var provider = new[] { EngineApi }.ComputeConfigurationProvider(DefaultConfiguration.Provider);

            // Palette changes namespace inside UnityEngine, so IsInDifferentAssembly is false.
            var sameAssemblyMove = provider.MoveToNamespace.Single(c => c.Source.EntityName == "Palette");
            Assert.Equal("UnityEngine.Legacy", sameAssemblyMove.Source.Namespace);
            Assert.Equal("UnityEngine.Rendering", sameAssemblyMove.Target);
            Assert.False(sameAssemblyMove.IsInDifferentAssembly);

            // Collider's rule leads into EngineModule, so the rule records that assembly as
            // NewAssemblyName.
            var otherAssemblyMove = provider.MoveToNamespace.Single(c => c.Source.EntityName == "Collider");
            Assert.Equal("UnityEngine.Physics", otherAssemblyMove.Target);
            Assert.True(otherAssemblyMove.IsInDifferentAssembly);
            Assert.Equal("EngineModule", otherAssemblyMove.NewAssemblyName);

            var typeRule = provider.TypesToReplace.Single();
            // The single type replacement renders both sides as assembly-qualified specs.
            Assert.Equal("[UnityEngine] UnityEngine.Icon -> [UnityEngine] UnityEngine.Sprite", typeRule.ToString());

            // Sorted ignoring case, so "size" falls between Scale and Title. An ordinal sort would
            // put the lowercase name last.
            Assert.Equal(new[] { "Clicked -> Pressed", "Refresh -> Redraw", "Scale -> Resize", "size -> extent", "Title -> Caption" },
                provider.MemberReferencesToReplace.Select(c => c.Source.MemberName + " -> " + c.Target.MemberName).OrderBy(r => r, StringComparer.OrdinalIgnoreCase));
            // Scale's target lives in a static extensions class, so it is more than a rename.
            // Title keeps its declaring type and is a simple name replacement.
            var extension = provider.MemberReferencesToReplace.Single(c => c.Source.MemberName == "Scale");
            Assert.Equal("UnityEngine.GameObjectExtensions", extension.Target.DeclaringType.ToString());
            Assert.False(extension.IsSimpleNameReplacement());
            Assert.True(provider.MemberReferencesToReplace.Single(c => c.Source.MemberName == "Title").IsSimpleNameReplacement());

            var retarget = provider.MethodRetargets.Single();
            Assert.Equal("AttachTo", retarget.Source.MemberName);
            Assert.Equal("UnityEngine.Holder", retarget.Target.DeclaringType.FullyQualifiedName);

            // The rigidbody property read becomes a generic method call whose one type argument is
            // Rigidbody.
            var propertyGet = provider.PropertyGetsToGenericMethods.Single();
            Assert.Equal("rigidbody", propertyGet.Source.MemberName);
            Assert.Equal(new[] { "UnityEngine.Rigidbody" }, propertyGet.Target.GenericArguments);

            // The rule is keyed on the String parameter of the source overload; the target is an
            // AddComponent call.
            var stringBased = provider.StringBasedMethodReplacements.Single();
            Assert.Equal(new[] { "System.String" }, stringBased.Source.ParameterTypes);
            Assert.Equal("AddComponent", stringBased.Target.MemberName);

            // Both removals are sorted by name, so the order in which they were read does not
            // matter.
            Assert.Equal(new[] { "Flush", "Normalize" }, provider.MemberReferencesToRemove.Select(c => c.Source.MemberName).OrderBy(n => n));

            // The member's type goes from Int64 to Int32. Int32 converts implicitly to Int64, so
            // callers that expect the old type still compile against the new one.
            var typeChange = provider.ImplicitlyConvertibleMemberTypesToChange.Single();
            Assert.Equal("System.Int64", typeChange.Source.ElementType.FullyQualifiedName);
            Assert.Equal("System.Int32", typeChange.TargetType.FullName);

            // Index 1 is the String parameter of Configure(Int32, String, Boolean), the one the
            // two-parameter target drops.
            Assert.Equal(new[] { 1 }, provider.MethodSignatureChanges.Single().Removals);
        }

        [Fact]
        public void ConsoleUpdateListener_WritesOnlyMessagesAtOrAboveItsThreshold()
        {
            var output = new StringWriter();
            var previous = Console.Out;
            // Console.Out is swapped so the listener's writes can be read back. The finally
            // restores it even if Log throws.
            Console.SetOut(output);
            try
            {
                // With threshold Warning and prefix "Updater", the Info message is dropped and the
                // Warning and Critical ones are written.
                var listener = new ConsoleUpdateListener(LogLevel.Warning, "Updater");
                listener.Log(LogLevel.Info, "hidden {0}", 1);
                listener.Log(LogLevel.Warning, "shown {0}", 2);
                // No format arguments are given, and the braces appear as written in the expected
                // output.
                listener.Log(LogLevel.Critical, "kept {braces}");
            }
            finally
            {
                Console.SetOut(previous);
            }

            // Each line reads "[prefix] Level: message". RemoveEmptyEntries drops the empty piece
            // after the last newline.
            Assert.Equal(new[] { "[Updater] Warning: shown 2", "[Updater] Critical: kept {braces}" }, output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
