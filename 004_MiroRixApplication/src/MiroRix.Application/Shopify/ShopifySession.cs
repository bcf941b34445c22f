/*
 * Holds a store connection's backend URL, domain, tokens and granted scope string, and answers
 * permission checks from that string. Every Can property re-parses Scope through GrantedScopes,
 * and a write_ scope also counts as its read_ counterpart.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiroRix.Application.Shopify;

public record ShopifySession(
    string BackendUrl,
    string ShopDomain,
    string AccessToken,
    string Scope,
    DateTimeOffset? ExpiresAt = null,
    string? RefreshToken = null,
    DateTimeOffset? RefreshExpiresAt = null)
{
    /// <summary>
    /// Builds a new case-insensitive set on each access. Commas and spaces both act as separators,
    /// so "write_orders, read_files" gives write_orders, read_files and read_orders.
    /// </summary>
    internal HashSet<string> GrantedScopes
    {
        get
        {
            var scopes = Scope.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Loops over a copy because the loop adds to the set; scope[6..] drops the
            // six-character "write_" prefix.
            foreach (var scope in scopes.ToArray())
            {
                if (scope.StartsWith("write_", StringComparison.OrdinalIgnoreCase))
                    scopes.Add("read_" + scope[6..]);
            }
            return scopes;
        }
    }

    public bool CanWrite => GrantedScopes.Contains("write_products");
    public bool CanWriteFiles => GrantedScopes.Contains("write_files");
    public bool CanReadFiles => GrantedScopes.Contains("read_files");
    public bool CanReadOrders => GrantedScopes.Contains("read_orders") || GrantedScopes.Contains("write_orders");
    /// <summary>
    /// Inventory reading needs both the inventory and the locations scope; either one alone gives
    /// false.
    /// </summary>
    public bool CanReadInventory
        => GrantedScopes.Contains("read_inventory")
        && GrantedScopes.Contains("read_locations");
    public bool CanWriteInventory => GrantedScopes.Contains("write_inventory");
    public bool CanReadReports => GrantedScopes.Contains("read_reports");
    public bool CanReadDiscounts => GrantedScopes.Contains("read_discounts");
    public bool CanReadCustomers => GrantedScopes.Contains("read_customers") || GrantedScopes.Contains("write_customers");
    /// <summary>
    /// Either the content scope name or the online-store-pages scope name satisfies these content
    /// checks.
    /// </summary>
    public bool CanReadContent => GrantedScopes.Contains("read_content") || GrantedScopes.Contains("read_online_store_pages");
    public bool CanWriteContent => GrantedScopes.Contains("write_content") || GrantedScopes.Contains("write_online_store_pages");
    public bool CanWriteFulfillments => GrantedScopes.Contains("write_merchant_managed_fulfillment_orders");
    public bool CanWriteOrders => GrantedScopes.Contains("write_orders");
    public bool CanRead => CanWrite || GrantedScopes.Contains("read_products");
}
