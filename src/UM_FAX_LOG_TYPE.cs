/*
 * Kinds of log entry, which UM_FAX_LOG_FILE maps onto log levels.
 */
namespace TalriVia
{
    public enum UM_FAX_LOG_TYPE
    {
        General,
        Debug,
        Error,
        ReceiveCompleted
    }
}
