namespace MiroRix.Domain.Social;

/// <summary>
/// Social networks this code can target; Facebook is the zero default.
/// </summary>
public enum SocialNetwork
{
    Facebook,
    Instagram,
    Pinterest
}
