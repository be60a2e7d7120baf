/*
 * Immutable result holding a success flag, message and error code, plus an internal flag marking
 * whether cleanup must follow.
 */
namespace SolteRia.Lantronix
{
    public class ArpResult
    {
        public bool Success { get; }
        public string Message { get; }
        public ArpErrorCode ErrorCode { get; }
        internal bool CleanupRequired { get; }
        public ArpResult(bool success, string message, ArpErrorCode errorCode, bool cleanupRequired = false)
        {
            Success = success;
            Message = message;
            ErrorCode = errorCode;
            // Success always forces cleanup; a failure needs it only when cleanupRequired is
            // passed as true.
            CleanupRequired = success || cleanupRequired;
        }
    }
}
