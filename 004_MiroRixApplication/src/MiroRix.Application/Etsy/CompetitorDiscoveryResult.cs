/*
 * Immutable record pairing two counts: competitors found and listings found.
 */
namespace MiroRix.Application.Etsy;

public record CompetitorDiscoveryResult(int CompetitorsFound, int ListingsFound);
