/*
 * Log categories: ErrorLog 0, UserMessage 1, ScanError 2, by declaration order.
 */
namespace PWBaseAddin.TopologyScan
{
    public enum enumErrorLogClass
    {
        ErrorLog,
        UserMessage,
        ScanError
    }
}
