/*
 * Checks the diagnostics extension methods on IMetaTextLoggingStream. A stream that records every
 * call stands in for the sink, and each recorded severity, selection mode, line and text is
 * compared with what the test passed in.
 */
namespace Megalith.Tests
{
    using System.Collections.Generic;
    using Megalith.Meta;
    using Megalith.Model;
    using Xunit;

    public class DiagnosticsExtensionsTests
    {
        /// <summary>
        /// Keeps each message in call order, so a test can assert on the exact sequence of reported
        /// lines.
        /// </summary>
        class RecordingStream : IMetaTextLoggingStream
        {
            public readonly List<(Severity Severity, MetaTextSelectionMode Mode, MetaTextLine Line, string Message)> FMessages =
                new List<(Severity, MetaTextSelectionMode, MetaTextLine, string)>();

            public void RegisterMessage(Severity severity, MetaTextSelectionMode mode, MetaTextLine line, string message)
            {
                FMessages.Add((severity, mode, line, message));
            }
        }

        [Fact]
        public void RegisterMessageHandsTheInspectionOnWithItsSeverityAndText()
        {
            var stream = new RecordingStream();
            var line = new MetaTextLine();

            // The inspection's Severity and Error are expected to arrive unchanged as the
            // message's severity and text.
            stream.RegisterMessage(MetaTextSelectionMode.Key, line, new Inspection { Severity = Severity.Warning, Error = "unused key" });

            Assert.Equal((Severity.Warning, MetaTextSelectionMode.Key, line, "unused key"), Assert.Single(stream.FMessages));
        }

        [Fact]
        public void RegisterErrorOnAllChildNodesReportsEachChildLineButNotTheLineItself()
        {
            var stream = new RecordingStream();
            var line = new MetaTextLine();
            var first = new MetaTextLine();
            var second = new MetaTextLine();
            // The grandchild lets the test show that only direct children are reported and deeper
            // lines are not.
            first.Nodes.Add(new MetaTextLine());
            line.Nodes.Add(first);
            line.Nodes.Add(second);

            stream.RegisterErrorOnAllChildNodes(line, new Inspection { Severity = Severity.Error, Error = "duplicate" });

            Assert.Equal(new[] { first, second }, stream.FMessages.ConvertAll(m => m.Line));
            // Every child gets the same severity, the Key mode and the inspection's text.
            Assert.All(stream.FMessages, m => Assert.Equal((Severity.Error, MetaTextSelectionMode.Key, "duplicate"), (m.Severity, m.Mode, m.Message)));
        }
    }
}
