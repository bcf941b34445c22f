using MiroRix.Desktop.Services;

namespace MiroRix.Desktop.ViewModels;

/// <summary>
/// Display name + the API enum string Etsy's `carrier_code` field expects.
/// </summary>
public record EtsyCarrierOption(string Name, string ApiValue);
