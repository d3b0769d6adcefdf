/*
 * Collects deferred actions during a visit and runs them in the order they were added when
 * PostProcess is called; subclasses queue their work through PostProcessors.
 */
using System;
using System.Collections.Generic;
using APIUpdater.Framework;

namespace AssemblyUpdater.Steps
{
    public class PostProcessAssemblyUpdaterStepBase : AssemblyUpdaterStepBase, IPostProcessAssemblyUpdaterStep
    {
        IList<Action> postProcessors = new List<Action>();

        public void PostProcess()
        {
            foreach (var action in PostProcessors)
                action();
        }

        protected IList<Action> PostProcessors { get { return postProcessors; } }
    }
}
