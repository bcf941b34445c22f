/*
 * Marks a listing's source catalog; Csv is zero, so it is the default.
 */
namespace MiroRix.Domain.Enums;

public enum ListingCatalog
{
    Csv = 0,
    Connected = 1
}
