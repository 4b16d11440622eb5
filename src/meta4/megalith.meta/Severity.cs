/*
 * Declares the two severities a message can carry: warning and error.
 */
namespace Megalith.Meta
{
    public enum Severity
    {
        Warning,
        Error
    }
}
