/*
 * Requires each implementer to expose a readable, writable integer Id.
 */
namespace pribeRo
{
    public interface IObject
    {
        int Id { get; set; }
    }
}
