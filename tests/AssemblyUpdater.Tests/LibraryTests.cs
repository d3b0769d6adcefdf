/*
 * Tests of the pipeline and its steps used as a library. Each builds an AssemblyUpdaterPipeline,
 * often emptied with Reset and given chosen steps. It then runs the pipeline on a context made
 * from an assembly and checks the result. Saved writes the assembly to memory and reads it back,
 * so the assertions see what would be written to disk. Input files and paths come from the Updater
 * helpers.
 */
using System;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using AssemblyUpdater.Core;
using AssemblyUpdater.Steps;
using Mono.Cecil;
using Xunit;

namespace AssemblyUpdater.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Round-trips the assembly through a stream. The rewind is needed, or ReadModule would
        /// start reading at the end of what was just written.
        /// </summary>
        static ModuleDefinition Saved(AssemblyDefinition assembly)
        {
            var stream = new MemoryStream();
            assembly.Write(stream);
            stream.Position = 0;
            return ModuleDefinition.ReadModule(stream);
        }

        [Fact]
        public void UpdateAssemblyReference_MovesTheReferenceAndTheTypesThatNamedTheOldOne()
        {
            // The module names the API as its base type and as the declaring type of the base constructor.
            using (var module = AssemblyDefinition.ReadAssembly(Path.Combine(Updater.Stubs, "EngineModule.dll")))
            {
                var pipeline = new AssemblyUpdaterPipeline();
                // Reset empties the default steps, so only the reference update runs, raising
                // UnityEngine to 2.0.0.0.
                pipeline.Reset();
                pipeline.Add(new UpdateAssemblyReference("UnityEngine", new Version(2, 0, 0, 0)));
                pipeline.Run(AssemblyUpdaterContext.From(module));

                // After saving, the reference itself, the base type's scope and the base
                // constructor's declaring type all carry 2.0.0.0. So the types that named the old
                // reference now name the updated one.
                var saved = Saved(module);
                Assert.Equal(new Version(2, 0, 0, 0), saved.AssemblyReferences.Single(r => r.Name == "UnityEngine").Version);
                var collider = saved.GetType("UnityEngine.Physics.Collider");
                Assert.Equal(new Version(2, 0, 0, 0), ((AssemblyNameReference) collider.BaseType.Scope).Version);
                var baseConstructor = collider.Methods.Single(m => m.IsConstructor).Body.Instructions.Select(i => i.Operand).OfType<MethodReference>().Single();
                Assert.Equal(new Version(2, 0, 0, 0), ((AssemblyNameReference) baseConstructor.DeclaringType.Scope).Version);
            }
        }

        [Fact]
        public void Add_KeepsUpdateAssemblyReferenceLast()
        {
            // No Reset here, so the default steps stay. Though added before the replacer,
            // UpdateAssemblyReference ends up last, with the replacer second to last.
            var pipeline = new AssemblyUpdaterPipeline();
            pipeline.Add(new UpdateAssemblyReference("UnityEngine", new Version(2, 0)));
            pipeline.Add(new MemberReferenceReplacer());

            Assert.IsType<MemberReferenceReplacer>(pipeline.Steps.Reverse().ElementAt(1));
            Assert.IsType<UpdateAssemblyReference>(pipeline.Steps.Last());
        }

        [Fact]
        public void VerifyRun_LeavesItsLogInTheReplayListener()
        {
            // ReplayListener keeps the run's log lines in Log for later checks.
            var log = new ReplayListener();
            var configuration = new[] { Updater.EngineApi }.ComputeConfigurationProvider(DefaultConfiguration.Provider);
            // Verify mode: the first step that finds work, MoveToNamespace, sets RequireUpdate and
            // cancels the rest. The two logged lines show this.
            var context = AssemblyUpdaterContext.From(Updater.CopyOfSample(), configuration, new[] { Updater.Stubs }, null, UpdaterMode.Verify, log);

            new AssemblyUpdaterPipeline().Run(context);

            Assert.True(context.RequireUpdate);
            Assert.Contains("Applying step AssemblyUpdater.Steps.MoveToNamespace", log.Log);
            Assert.Contains("Processing cancelled by AssemblyUpdater.Steps.MoveToNamespace", log.Log);
        }

        [Fact]
        public void VerifyRun_LeavesABaseTypeToReplaceAsItWas()
        {
            var configuration = new[] { Updater.EngineApi }.ComputeConfigurationProvider(DefaultConfiguration.Provider);
            var context = AssemblyUpdaterContext.From(Updater.CopyOfSample(), configuration, new[] { Updater.Stubs }, null, UpdaterMode.Verify);
            var pipeline = new AssemblyUpdaterPipeline();
            pipeline.Reset();
            // Only TypeReferenceUpdater runs in Verify mode. It flags CustomIcon's Icon base as
            // needing an update but leaves it unchanged.
            pipeline.Add(new TypeReferenceUpdater());

            pipeline.Run(context);

            Assert.True(context.RequireUpdate);
            Assert.Equal("UnityEngine.Icon", context.Assembly.MainModule.GetType("Sample.CustomIcon").BaseType.FullName);
        }

        // Asks for another round in its first round only.
        class AsksForAnotherRound : AssemblyUpdaterStepBase
        {
            /// <summary>
            /// Counts Apply calls, one per round.
            /// </summary>
            public int Rounds;

            public override void Apply(AssemblyUpdaterContext context)
            {
                updateContext = context;
                Rounds++;
                // The empty action changes nothing. The flag asks for another round only on the
                // first call.
                ApplyUpdateIfNotInVerifyMode(() => { }, Rounds == 1);
            }
        }

        [Fact]
        public void RequestForAnotherRound_StandsWhenALaterStepUpdatesWithoutOne()
        {
            var configuration = new[] { Updater.EngineApi }.ComputeConfigurationProvider(DefaultConfiguration.Provider);
            var step = new AsksForAnotherRound();
            var pipeline = new AssemblyUpdaterPipeline();
            pipeline.Reset();
            pipeline.Add(step);
            // The replacer runs after that step in the same round, and it does update the sample.
            pipeline.Add(new MemberReferenceReplacer());

            pipeline.Run(AssemblyUpdaterContext.From(Updater.CopyOfSample(), configuration, new[] { Updater.Stubs }, null));

            // Exactly two rounds: the replacer's update did not clear the first round's request,
            // and the second round asked for none.
            Assert.Equal(2, step.Rounds);
        }

        [Fact]
        public void MoveToAnotherAssembly_DropsTheReferenceThatNoTypeNamesAnyMore()
        {
            // The only remaining use of the API is Collider, which the rules move to EngineModule.
            var sample = Updater.CopyOfSampleUsingOnly("AssemblyMove");
            var configuration = new[] { Updater.EngineApi }.ComputeConfigurationProvider(DefaultConfiguration.Provider);
            var context = AssemblyUpdaterContext.From(sample, configuration, new[] { Updater.Stubs }, null);
            new AssemblyUpdaterPipeline().Run(context);

            // No type names UnityEngine any more, so its reference is dropped. EngineModule and
            // the runtime references remain.
            Assert.Equal(new[] { "EngineModule", "System.Collections", "System.Runtime" }, Saved(context.Assembly).AssemblyReferences.Select(r => r.Name).OrderBy(n => n));
        }
    }
}
