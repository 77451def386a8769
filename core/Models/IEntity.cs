/*
 * Contract for stored records: a string Id key and an Update time.
 */
namespace Privivio.Data.Models;

public interface IEntity
{
    string Id { get; }

    DateTime Update { get; set; }
}
