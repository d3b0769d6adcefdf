/*
 * Declares the two updater modes, Verify and Apply, and nothing else.
 */
namespace AssemblyUpdater.Core
{
    public enum UpdaterMode
    {
        Verify,
        Apply
    }
}
