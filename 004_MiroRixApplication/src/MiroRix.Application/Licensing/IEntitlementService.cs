/*
 * Exposes the current license edition and decides, for each feature name, whether that feature may
 * be used.
 */
namespace MiroRix.Application.Licensing;

public interface IEntitlementService
{
    LicenseEdition Edition { get; }
    EntitlementDecision CanUse(string feature);
}

public enum LicenseEdition { Unknown, Legacy, Trial, Standard, Pro }
