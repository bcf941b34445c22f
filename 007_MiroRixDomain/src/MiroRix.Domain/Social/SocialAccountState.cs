namespace MiroRix.Domain.Social;

/// <summary>
/// Connection state of a social account; Disconnected is zero and so the default.
/// </summary>
public enum SocialAccountState
{
    Disconnected,
    Connected,
    NeedsReconnect,
    Ineligible
}
