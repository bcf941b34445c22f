/*
 * Bundles one imported listing with its tags, image URLs and variation pairs.
 */
using MiroRix.Domain.Entities;

namespace MiroRix.Domain.Interfaces;

public record ListingImportItem(
    Listing Listing,
    List<string> Tags,
    List<string> ImageUrls,
    List<(string, string)> Variations);
