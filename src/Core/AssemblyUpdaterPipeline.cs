using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Log;
using AssemblyUpdater.Steps;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Core
{
    /// <summary>
    /// Controls the sequence of steps in which the api update process is executed on an assembly.
    /// </summary>
    public class AssemblyUpdaterPipeline
    {
        /// <summary>
        /// The list of steps to be executed in a updater pipeline.
        /// </summary>
        public IEnumerable<IAssemblyUpdaterStep> Steps
        {
            get { return steps; }
        }

        /// <summary>
        /// Adds a step to the end of the current steps list, unless the last step is <a href="AssemblyUpdater.Steps.UpdateAssemblyReference.html">UpdateAssemblyReference</a>; then it adds it before the <a href="AssemblyUpdater.Steps.UpdateAssemblyReference.html">UpdateAssemblyReference</a>. 
        /// </summary>
        /// <param name="step">An <a href="AssemblyUpdater.Steps.html#AssemblyUpdater_Steps_IAssemblyUpdaterStep">IAssemblyUpdaterStep</a></param>
        /// <returns>The modified <a href="AssemblyUpdater.Core.AssemblyUpdaterPipeline.html">AssemblyUpdaterPipeline</a></returns>
        public AssemblyUpdaterPipeline Add(IAssemblyUpdaterStep step)
        {
            // Inserting before a trailing UpdateAssemblyReference keeps that step last whenever
            // another step is added.
            var index = FixInsertionIndex(step);
            steps.Insert(index, step);
            return this;
        }

        /// <summary>
        /// Removes all steps from the pipeline definition.
        /// </summary>
        public void Reset()
        {
            steps.Clear();
        }

        /// <summary>
        /// Creates an <a href="AssemblyUpdater.Core.AssemblyUpdaterPipeline.html">AssemblyUpdaterPipeline</a> with a standard sequence of <a href="AssemblyUpdater.Steps.html#AssemblyUpdater_Steps_IAssemblyUpdaterStep">IAssemblyUpdaterStep</a>
        /// </summary>
        public AssemblyUpdaterPipeline()
        {
            Add(new MoveToNamespace());
            Add(new MemberReferenceReplacer());
            Add(new MethodRetargeter());          
            Add(new ReplacePropertyGetWithGenericMethod());              
            Add(new StringBasedMethodReplacer());
            Add(new TypeReferenceUpdater());
            Add(new MemberReferenceRemover());
            Add(new ImplicitlyConvertibleMemberTypeChange());
            // The order matters: each step sees the assembly as the earlier steps left it in the
            // same round.
            Add(new MethodSignatureChanger());            
        }

        /// <summary>
        /// Applies all steps in the pipeline to the assembly.
        /// </summary>
        /// <param name="context">The <a href="AssemblyUpdater.Core.AssemblyUpdaterContext.html">AssemblyUpdaterContext</a></param>
        public void Run(AssemblyUpdaterContext context)
        {
            do
            {
                // Cleared before each round so only a step in this round can ask for a repeat; the
                // loop stops only when a round ends without one.
                context.RequiresAnotherPass = false;
                RunUpdateRound(context);
            } 
            while (context.RequiresAnotherPass);

            // Dangling references are removed once, after all rounds, and never in Verify mode,
            // which must not change the assembly.
            if (context.Mode == UpdaterMode.Apply && !context.Cancel)
                context.Assembly.Accept(new DanglingAssemblyReferenceRemover(context.Listener));
        }

        private void RunUpdateRound(AssemblyUpdaterContext context)
        {
            foreach (var step in Steps)
            {
                context.Listener.Log(LogLevel.Debug, "Applying step {0}", step);
                step.Apply(context);

                if (context.Cancel)
                {
                    context.Listener.Log(LogLevel.Information, "Processing cancelled by {0}", step);
                    // Returning early also skips post-processing for this round.
                    return;
                }
            }

            // Post-processing runs only after every step has been applied in the round.
            foreach (var postProcessStep in Steps.OfType<IPostProcessAssemblyUpdaterStep>())
            {
                postProcessStep.PostProcess();
            }
        }

        private int FixInsertionIndex(IAssemblyUpdaterStep step)
        {
            if (steps.Count == 0)
                return 0;

            var index = steps.Count;
            var lastValidIndex = steps.Count - 1;
            // Returning the last index places the new step before the current last step.
            if (WouldMoveStepFromLastIntoMiddleOfPipeline<UpdateAssemblyReference>(lastValidIndex, index))
            {
                return lastValidIndex;
            }

            return index;
        }

        private bool WouldMoveStepFromLastIntoMiddleOfPipeline<T>(int lastValidIndex, int index)
        {
            return steps[lastValidIndex] is T && index > lastValidIndex;
        }

        private IList<IAssemblyUpdaterStep> steps = new List<IAssemblyUpdaterStep>();
    }
}
