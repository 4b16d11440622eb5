/*
 * Adapts an Inspection into calls on an IMetaTextLoggingStream, passing its severity and error
 * text either once for a whole line in a chosen selection mode or once for each node of the line
 * in Key mode.
 */
namespace Megalith.Model
{
    public static class DiagnosticsExtensions
    {
        public static void RegisterMessage(this IMetaTextLoggingStream reporter, MetaTextSelectionMode mode, MetaTextLine l, Meta.Inspection inspection)
        {
            reporter.RegisterMessage(inspection.Severity, mode, l, inspection.Error);
        }

        public static void RegisterErrorOnAllChildNodes(this IMetaTextLoggingStream reporter, MetaTextLine l, Meta.Inspection inspection)
        {
            foreach (var n in l.Nodes)
                reporter.RegisterMessage(inspection.Severity, MetaTextSelectionMode.Key, n, inspection.Error);
        }
    }
}
