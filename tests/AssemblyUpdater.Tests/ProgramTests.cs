/*
 * End-to-end tests that call Application.Program.Main in process on copies of the sample. They
 * check exit codes, console output and the rewritten IL. Updater copies the sample and its pdb
 * into fresh temp folders, can cut the copy down to one method, and captures both console streams
 * around Main. UpdatedSample updates one copy once for the whole ProgramTests class and loads it
 * into a collectible AssemblyLoadContext, so each rewritten method can be invoked. Parallel runs
 * are turned off because tests swap Console.Out and Console.Error and set a process-wide
 * environment variable. The exit codes checked are 0, 1, 2, 129, 130 and 131.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AssemblyUpdater.Tests
{
    /// <summary>
    /// Runs the program as its users do, on copies of the sample, against the stand-in API that
    /// the build puts beside the tests.
    /// </summary>
    public static class Updater
    {
        /// <summary>
        /// The test output folder. It holds UnityEngine.dll, EngineModule.dll and Sample.dll, and
        /// serves as both the search path and the source of inputs.
        /// </summary>
        public static readonly string Stubs = AppContext.BaseDirectory;
        public static readonly string EngineApi = Path.Combine(Stubs, "UnityEngine.dll");

        public static string CopyOfSample()
        {
            // Each copy gets its own temp folder, so a test that rewrites its file never touches
            // another test's copy.
            var folder = Directory.CreateTempSubdirectory().FullName;
            foreach (var file in new[] { "Sample.dll", "Sample.pdb" })
                File.Copy(Path.Combine(Stubs, file), Path.Combine(folder, file));
            return Path.Combine(folder, "Sample.dll");
        }

        // A copy of the sample that uses the API only in the one method of Uses that it keeps.
        public static string CopyOfSampleUsingOnly(string method)
        {
            var sample = CopyOfSample();
            // Reading from a byte copy leaves the file unlocked, so Write can overwrite it at the
            // end.
            using (var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(sample))))
            {
                var uses = module.GetType("Sample.Uses");
                // ToList takes a snapshot first, because removing items while enumerating the
                // collection itself would throw.
                foreach (var other in uses.Methods.Where(m => m.Name != method).ToList())
                    uses.Methods.Remove(other);
                // Nested types of Uses and CustomIcon, whose base is Icon, are removed too, so
                // that only the kept method uses the API.
                uses.NestedTypes.Clear();
                module.Types.Remove(module.GetType("Sample.CustomIcon"));
                module.Write(sample);
            }
            return sample;
        }

        public static Tuple<int, string, string> Run(params string[] args)
        {
            var output = new StringWriter();
            var error = new StringWriter();
            var previousOutput = Console.Out;
            var previousError = Console.Error;
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                // The tuple holds the exit code, then standard output, then standard error. The
                // finally puts both streams back even if Main throws.
                return Tuple.Create(Application.Program.Main(args), output.ToString(), error.ToString());
            }
            finally
            {
                Console.SetOut(previousOutput);
                Console.SetError(previousError);
            }
        }

        public static Tuple<int, string, string> Update(string assembly, string searchPath = null, string engineApi = null, params string[] options)
        {
            // Command line: "-a <assembly> --api-version 2.0 -s <search path> <api>", with extra
            // options appended. Null arguments fall back to the test folder and its
            // UnityEngine.dll.
            var args = new[] { "-a", assembly, "--api-version", "2.0", "-s", searchPath ?? Stubs, engineApi ?? EngineApi };
            return Run(args.Concat(options).ToArray());
        }
    }

    public class UpdatedSample : IDisposable
    {
        public UpdatedSample()
        {
            Path = Updater.CopyOfSample();
            // The update runs once, and every test in the class reads its Result, Module and
            // Assembly.
            Result = Updater.Update(Path);
            // The module is read from bytes so that no handle on the file is kept.
            Module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(Path)));
            Context = new AssemblyLoadContext("updated sample", true);
            // Loads dependencies such as UnityEngine and EngineModule from the test folder by
            // simple name when the context cannot find them itself.
            Context.Resolving += (context, name) => context.LoadFromAssemblyPath(System.IO.Path.Combine(Updater.Stubs, name.Name + ".dll"));
            Assembly = Context.LoadFromAssemblyPath(Path);
        }

        public string Path { get; private set; }
        public Tuple<int, string, string> Result { get; private set; }
        public ModuleDefinition Module { get; private set; }
        public AssemblyLoadContext Context { get; private set; }
        public Assembly Assembly { get; private set; }

        public void Dispose()
        {
            // Unloading the collectible context lets its assemblies be released once the class's
            // tests are done.
            Context.Unload();
        }
    }

    public class ProgramTests : IClassFixture<UpdatedSample>
    {
        private readonly UpdatedSample updated;

        public ProgramTests(UpdatedSample updated)
        {
            this.updated = updated;
        }

        [Fact]
        public void Update_ExitsZeroAndStampsTheVersion()
        {
            Assert.Equal(0, updated.Result.Item1);
            // The stamp attribute's first constructor argument is the --api-version text.
            var stamp = updated.Module.Assembly.CustomAttributes.Single(a => a.AttributeType.Name == "UnityAPICompatibilityVersionAttribute");
            Assert.Equal("2.0", stamp.ConstructorArguments[0].Value);
            // Only references that some type names stay; the moved type brought the module's.
            Assert.Equal(new[] { "EngineModule", "System.Collections", "System.Linq", "System.Runtime", "UnityEngine" }, updated.Module.AssemblyReferences.Select(r => r.Name).OrderBy(n => n));
        }

        /// <summary>
        /// Each row gives the sample method and a text the rewritten operand must contain (null
        /// skips that check). It also gives the opcode that must follow that instruction (null
        /// skips it) and the invoked result as invariant-culture text. For TypeChange, the call now
        /// returns Int32 and conv.i8 widens it back to the method's long.
        /// </summary>
        [Theory]
        [InlineData("NamespaceMove", "UnityEngine.Rendering.Palette::.ctor", null, "UnityEngine.Rendering.Palette")]
        [InlineData("AssemblyMove", "UnityEngine.Physics.Collider::radius", null, "0.5")]
        [InlineData("TypeReplacement", "UnityEngine.Sprite::get_Name", null, "sprite")]
        [InlineData("MethodRename", "UnityEngine.GameObject::Redraw()", null, "1")]
        [InlineData("PropertyRename", "UnityEngine.GameObject::get_Caption()", null, "caption")]
        [InlineData("FieldRename", "UnityEngine.GameObject::extent", null, "7")]
        [InlineData("EventRename", "UnityEngine.GameObject::add_Pressed", null, "True")]
        [InlineData("InstanceToExtension", "UnityEngine.GameObjectExtensions::Resize(UnityEngine.GameObject,System.Single)", null, "3")]
        [InlineData("Retarget", "UnityEngine.Holder::Attach(UnityEngine.GameObject,System.Int32,System.Int32)", null, "23")]
        [InlineData("PropertyGetToGenericMethod", "UnityEngine.GameObject::GetComponent<UnityEngine.Rigidbody>()", null, "UnityEngine.Rigidbody")]
        [InlineData("StringToGenericMethod", "UnityEngine.GameObject::AddComponent<UnityEngine.Rigidbody>()", null, "UnityEngine.Rigidbody")]
        [InlineData("Removal", null, null, "1")]
        [InlineData("RemovalWithResult", null, null, "0")]
        [InlineData("TypeChange", "System.Int32 UnityEngine.GameObject::GetCount()", "conv.i8", "3")]
        [InlineData("SignatureChange", "UnityEngine.GameObject::Configure(System.Int32,System.Boolean)", null, "4")]
        [InlineData("GenericClass", "UnityEngine.Sprite::get_Name", null, "sprite")]
        [InlineData("GenericMethodArgument", "System.Linq.Enumerable::Count<UnityEngine.Sprite>", null, "2")]
        [InlineData("NestedGenericArgument", "List`1<UnityEngine.Sprite>>::get_Item", null, "1")]
        [InlineData("ArrayGenericArgument", "List`1<UnityEngine.Sprite[]>::get_Item", null, "1")]
        [InlineData("AttributeArgument", null, null, "UnityEngine.Physics.Collider moved")]
        public void Update_RewritesEachObsoleteUseToWhatItsRuleNames(string method, string operand, string followedBy, string result)
        {
            var body = updated.Module.GetType("Sample.Uses").Methods.Single(m => m.Name == method).Body;
            // All instructions whose operand mentions UnityEngine. Each must resolve to a member
            // with no ObsoleteAttribute.
            var apiCalls = body.Instructions.Where(i => i.Operand is MemberReference && ((MemberReference) i.Operand).FullName.Contains("UnityEngine")).ToList();
            Assert.DoesNotContain(apiCalls, i => ((MemberReference) i.Operand).Resolve().CustomAttributes.Any(a => a.AttributeType.Name == "ObsoleteAttribute"));
            if (operand != null)
            {
                var rewritten = apiCalls.Single(i => ((MemberReference) i.Operand).FullName.Contains(operand));
                // When followedBy is null, the opcode is compared with itself, so only rows that
                // give one really check it.
                Assert.Equal(followedBy ?? rewritten.Next.OpCode.Name, rewritten.Next.OpCode.Name);
            }

            // GameObject is taken from the UnityEngine loaded in the same context, so the instance
            // matches the parameter type of the invoked method.
            var gameObject = updated.Context.LoadFromAssemblyName(new AssemblyName("UnityEngine")).GetType("UnityEngine.GameObject");
            var run = updated.Assembly.GetType("Sample.Uses").GetMethod(method);
            // Methods with a parameter get a fresh GameObject; the others are called with no
            // arguments.
            var value = run.Invoke(null, run.GetParameters().Length == 0 ? null : new[] { Activator.CreateInstance(gameObject) });
            Assert.Equal(result, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        [Fact]
        public void Update_LeavesAUseOfARemovedMemberThatIsNotACall()
        {
            var gameObject = updated.Context.LoadFromAssemblyName(new AssemblyName("UnityEngine")).GetType("UnityEngine.GameObject");
            var run = updated.Assembly.GetType("Sample.Uses").GetMethod("RemovalAsDelegate");
            // RemovalAsDelegate only loads Flush as a delegate and does not call it, so the
            // removal leaves it, and the delegate is still non-null.
            Assert.Equal(true, run.Invoke(null, new[] { Activator.CreateInstance(gameObject) }));
        }

        [Fact]
        public void Update_OfAnAssemblyStampedWithTheVersion_ExitsOne()
        {
            var before = File.ReadAllBytes(updated.Path);

            // The copy already carries the 2.0 stamp, so the run exits 1 and the file's bytes stay
            // the same.
            Assert.Equal(1, Updater.Update(updated.Path).Item1);
            Assert.Equal(before, File.ReadAllBytes(updated.Path));
        }

        [Fact]
        public void Update_OfAnAssemblyStampedWithAnotherVersion_UpdatesItAgain()
        {
            var sample = Updater.CopyOfSample();
            Updater.Update(sample);

            // A 2.0 stamp does not stop an update to 3.0 (exit 0). Once stamped 3.0, the same run
            // exits 1.
            Assert.Equal(0, Updater.Run("-a", sample, "--api-version", "3.0", "-s", Updater.Stubs, Updater.EngineApi).Item1);
            Assert.Equal(1, Updater.Run("-a", sample, "--api-version", "3.0", "-s", Updater.Stubs, Updater.EngineApi).Item1);
        }

        [Fact]
        public void CheckMode_ExitsTwoAndLeavesTheFileAsItWas()
        {
            var sample = Updater.CopyOfSample();
            var before = File.ReadAllBytes(sample);

            // --check-update-required exits 2 when an update is needed and does not write the
            // file.
            Assert.Equal(2, Updater.Update(sample, null, null, "--check-update-required").Item1);
            Assert.Equal(before, File.ReadAllBytes(sample));
            // Signature changes come from the last step, once the others found nothing.
            Assert.Equal(2, Updater.Update(Updater.CopyOfSampleUsingOnly("SignatureChange"), null, null, "--check-update-required").Item1);
        }

        [Fact]
        public void BadCommandLine_PrintsHelpAndExits129()
        {
            // -a is missing: the run exits 129, and the message naming it appears on standard
            // output.
            var result = Updater.Run("--api-version", "2.0");

            Assert.Equal(129, result.Item1);
            Assert.Contains("Required option 'a, assembly' is missing", result.Item2);
        }

        // A folder with the module and a copy of the API in which the type or member declares the rule given.
        static string ApiWithRule(string type, string member, string rule)
        {
            // Builds a folder with EngineModule.dll and a rewritten UnityEngine.dll. In that file,
            // the ObsoleteAttribute of the type, or of its method when member is given, carries
            // rule as its first argument. Both assemblies are found through this folder as the
            // search path.
            var api = Directory.CreateTempSubdirectory().FullName;
            File.Copy(Path.Combine(Updater.Stubs, "EngineModule.dll"), Path.Combine(api, "EngineModule.dll"));
            using (var engine = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(Updater.EngineApi))))
            {
                var owner = engine.MainModule.GetType(type);
                var attributes = member == null ? owner.CustomAttributes : owner.Methods.Single(m => m.Name == member).CustomAttributes;
                var obsolete = attributes.Single(a => a.AttributeType.Name == "ObsoleteAttribute");
                obsolete.ConstructorArguments[0] = new CustomAttributeArgument(engine.MainModule.TypeSystem.String, rule);
                engine.Write(Path.Combine(api, "UnityEngine.dll"));
            }
            return api;
        }

        [Fact]
        public void RuleWhoseTargetCannotBeResolved_Exits130AndLeavesTheFileAsItWas()
        {
            // Refresh's rule now names a type that the API lacks, so the run exits 130 and the
            // sample's bytes are unchanged.
            var api = ApiWithRule("UnityEngine.GameObject", "Refresh", "-> UnityEngine.Missing.Redraw");
            var sample = Updater.CopyOfSample();
            var before = File.ReadAllBytes(sample);

            Assert.Equal(130, Updater.Update(sample, api, Path.Combine(api, "UnityEngine.dll")).Item1);
            Assert.Equal(before, File.ReadAllBytes(sample));
        }

        [Fact]
        public void TypeRuleWhoseTargetCannotBeResolved_LeavesArraysOfTheTypeAsTheyWere()
        {
            // With Icon's target missing, List<Icon[]> in ArrayGenericArgument must stay as it is
            // and gain no second array rank.
            var api = ApiWithRule("UnityEngine.Icon", null, "-> UnityEngine.Missing");
            var sample = Updater.CopyOfSample();

            Updater.Update(sample, api, Path.Combine(api, "UnityEngine.dll"));

            using (var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(sample))))
            {
                var operands = module.GetType("Sample.Uses").Methods.Single(m => m.Name == "ArrayGenericArgument").Body.Instructions.Select(i => Convert.ToString(i.Operand));
                Assert.Contains(operands, o => o.Contains("List`1<UnityEngine.Icon[]>"));
                Assert.DoesNotContain(operands, o => o.Contains("[][]"));
            }
        }

        [Fact]
        public void NoApiAssemblyOnTheSearchPath_Exits131WithTheStackOnStandardError()
        {
            // The search path is an empty temp folder. The run exits 131, and a stack frame line
            // ("   at ") shows on standard error.
            var result = Updater.Update(Updater.CopyOfSample(), Directory.CreateTempSubdirectory().FullName);

            Assert.Equal(131, result.Item1);
            Assert.Contains("   at ", result.Item3);
        }

        [Fact]
        public void LogThreshold_ComesFromTheEnvironment()
        {
            // At the default threshold no "[AssemblyUpdater]" lines appear. With Info set, Info
            // lines appear but Debug lines still do not.
            var quiet = Updater.Update(Updater.CopyOfSample()).Item2;
            Environment.SetEnvironmentVariable("UNITY_ASSEMBLYUPDATE_LOGTHRESHOLD", "Info");
            try
            {
                var informative = Updater.Update(Updater.CopyOfSample()).Item2;

                Assert.Contains("[AssemblyUpdater] Info: Member reference to 'System.Int32 UnityEngine.GameObject::Refresh()' replaced", informative);
                Assert.DoesNotContain("Debug:", informative);
                Assert.DoesNotContain("[AssemblyUpdater]", quiet);
            }
            finally
            {
                // Cleared so that later tests run at the default threshold.
                Environment.SetEnvironmentVariable("UNITY_ASSEMBLYUPDATE_LOGTHRESHOLD", null);
            }
        }

        [Fact]
        public void StringThatNamesNoType_LeavesTheCallAndWarns()
        {
            var sample = Updater.CopyOfSample();
            using (var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(sample))))
            {
                // Replaces the only "Rigidbody" literal in Uses with a string that names no type,
                // then saves the copy.
                module.GetType("Sample.Uses").Methods.SelectMany(m => m.Body.Instructions).Single(i => "Rigidbody".Equals(i.Operand)).Operand = "NoSuchType";
                module.Write(sample);
            }

            Environment.SetEnvironmentVariable("UNITY_ASSEMBLYUPDATE_LOGTHRESHOLD", "Warning");
            try
            {
                var result = Updater.Update(sample);

                // Exit is still 0, and the warning is written at the Warning threshold.
                Assert.Equal(0, result.Item1);
                Assert.Contains("its argument is not a literal naming a type", result.Item2);
            }
            finally
            {
                Environment.SetEnvironmentVariable("UNITY_ASSEMBLYUPDATE_LOGTHRESHOLD", null);
            }

            using (var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(sample))))
            {
                // The call stays AddComponent(System.String) with its ldstr just before it, so the
                // string-based rule left this use alone.
                var call = module.GetType("Sample.Uses").Methods.Single(m => m.Name == "StringToGenericMethod").Body.Instructions.Single(i => i.OpCode == OpCodes.Callvirt);
                Assert.Equal("UnityEngine.Component UnityEngine.GameObject::AddComponent(System.String)", ((MethodReference) call.Operand).FullName);
                Assert.Equal(OpCodes.Ldstr, call.Previous.OpCode);
            }
        }
    }
}
