/*
 * Contract for any entity that is identified by a settable string Id.
 */
namespace NorraVio.Models;

public interface IEntity
{
    string Id { get; set; }
}
