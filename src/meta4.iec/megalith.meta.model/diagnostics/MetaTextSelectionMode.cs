/*
 * Declares which part of a line a message marks; Key is the only one.
 */
namespace Megalith.Model
{
    /// <summary>
    /// Part of a meta text line that a message marks.
    /// </summary>
    public enum MetaTextSelectionMode
    {
        Key
    }
}
