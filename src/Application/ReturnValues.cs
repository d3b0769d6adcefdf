/*
 * Holds the byte result codes as named constants; the struct has no fields, methods or other
 * state.
 */
namespace AssemblyUpdater.Application
{
    public struct ReturnValues
    {
        public const byte Success = 0;
        public const byte UpToDate = 1;
        public const byte RequiresUpdate = 2;
        public const byte CannotUpdateDueToUnresolvableReferences = 65;
        public const byte InvalidCommandLine = 129;
        public const byte OperationCancelled = 130;
        public const byte InternalError = 131;
    }
}
