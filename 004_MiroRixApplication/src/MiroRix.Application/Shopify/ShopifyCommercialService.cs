using System;

namespace MiroRix.Application.Shopify;

/// <summary>Montant journalier d’affaires (commandes), en devise de la boutique.</summary>
public record ShopifyDailyTotal(DateOnly Date, decimal Amount);
