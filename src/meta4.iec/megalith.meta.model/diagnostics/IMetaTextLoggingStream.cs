/*
 * Declares the sink that receives each diagnostic as a severity, a marked part, a meta text line
 * and message text.
 */
namespace Megalith.Model
{
    /// <summary>
    /// Stream of messages about a meta text; the caller of the diagnostics extensions implements it.
    /// </summary>
    public interface IMetaTextLoggingStream
    {
        void RegisterMessage(Meta.Severity severity, MetaTextSelectionMode mode, MetaTextLine line, string message);
    }
}
