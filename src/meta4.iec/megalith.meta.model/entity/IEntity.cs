/*
 * Declares an empty interface, so implementing it requires no members.
 */
namespace Megalith.Model
{
    public interface IEntity
    {
    }
}
