using MiroRix.Domain.Social;
using System;
using System.Collections.Generic;

namespace MiroRix.Application.Social;

/// <summary>Jeton(s) obtenu(s) après l'échange du code OAuth.</summary>
public sealed record OAuthTokens(
    string AccessToken,
    string? RefreshToken,
    DateTimeOffset? ExpiresAtUtc,
    string? Scope);

/// <summary>Paramètres de rappel OAuth (code d'autorisation + état anti-CSRF).</summary>
public sealed record OAuthCallback(string Code, string State, string? Error);

/// <summary>Résultat d'une connexion.</summary>
public sealed record ConnectionOutcome(
    ConnectionStatus Status,
    string? CredentialRef = null,
    OAuthTokens? Tokens = null,
    string? Message = null);

public sealed record DiscoveredBoard(string Id, string Name);

/// <summary>Un compte social prêt à être enregistré.</summary>
public sealed record DiscoveredAccount(
    SocialNetwork Network,
    string ProviderAccountId,
    string DisplayName,
    string PublishToken,
    IReadOnlyList<DiscoveredBoard> Boards);

/// <summary>Codes d'erreur partagés entre les connecteurs (distingués côté UI).</summary>
public static class SocialErrorCodes
{
    /// <summary>
    /// Callers compare these by exact string value, so renaming one changes what the UI can
    /// distinguish.
    /// </summary>
    public const string AuthInvalid = "auth.invalid";
    public const string NoToken = "auth.no-token";
    public const string RateLimited = "http.rate-limited";
    public const string ServerError = "http.server";
    public const string BadRequest = "http.bad-request";
    public const string MediaNotPublic = "media.not-public";
    public const string Network = "network";

    /// <summary>Code lié à l'authentification (reconnexion probable).</summary>
    public static bool IsAuth(string code) =>
        code == AuthInvalid || code == NoToken;
}

/// <summary>Identifiants des fonctions sociales.</summary>
public static class SocialFeatures
{
    public const string Publish = "social.publish";
    public const string Schedule = "social.schedule";
    public const string Connect = "social.connect";

    /// <summary>
    /// A feature constant is included here only if it is listed explicitly.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Publish, Schedule, Connect };
}
