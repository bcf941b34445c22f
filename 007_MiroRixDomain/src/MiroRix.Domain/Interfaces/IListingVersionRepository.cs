/*
 * Saves listing versions one at a time or in batches, and reads the most recent ones overall or
 * for a single listing.
 */
using MiroRix.Domain.Entities;

namespace MiroRix.Domain.Interfaces;

public interface IListingVersionRepository
{
    Task AddAsync(ListingVersion version);
    Task AddRangeAsync(IEnumerable<ListingVersion> versions);
    Task<List<ListingVersion>> GetRecentAsync(int count);
    Task<List<ListingVersion>> GetForListingAsync(int listingId);
}
