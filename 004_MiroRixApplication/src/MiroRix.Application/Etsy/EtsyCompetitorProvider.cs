/*
 * Declares immutable value records for one competitor listing on Etsy and for a search page that
 * pairs a count with its results.
 */
using System.Collections.Generic;
using System.Text.Json;
using MiroRix.Application.Etsy;

namespace MiroRix.Application.Etsy;

public record EtsyCompetitorListingData(
    long ListingId,
    long ShopId,
    string Title,
    decimal Price,
    string Currency,
    string Url);

public record EtsyCompetitorSearchPage(int Count, List<EtsyCompetitorListingData> Results);
