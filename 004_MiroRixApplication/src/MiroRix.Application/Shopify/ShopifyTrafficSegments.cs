namespace MiroRix.Application.Shopify;

/// <summary>A country's sessions + visitors, optionally further qualified by city.</summary>
public sealed record ShopifyTrafficCountry(
    string CountryCode,
    string CountryName,
    int Sessions,
    int Visitors,
    string? City = null);
