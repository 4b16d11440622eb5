/*
 * Declares a meta text line that owns its ordered list of child lines.
 */
namespace Megalith.Model
{
    using System.Collections.Generic;

    /// <summary>
    /// Line of a meta text with its child lines.
    /// </summary>
    public class MetaTextLine
    {
        public List<MetaTextLine> Nodes { get; } = new List<MetaTextLine>();
    }
}
