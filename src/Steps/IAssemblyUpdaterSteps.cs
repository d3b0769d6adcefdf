/*
 * Declares two step contracts: one applied with the shared updater context, one post-processed
 * without arguments.
 */
using AssemblyUpdater.Core;

namespace AssemblyUpdater.Steps
{
    public interface IAssemblyUpdaterStep
    {
        void Apply(AssemblyUpdaterContext context);
    }

    public interface IPostProcessAssemblyUpdaterStep
    {
        void PostProcess();
    }
}
