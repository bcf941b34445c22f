namespace MiroRix.Application.Social;

/// <summary>Issue d'une tentative de connexion. Chaque état a une cause visible.</summary>
public enum ConnectionStatus { Success, NotConfigured, Cancelled, StateMismatch, BackendRequired, Error }

/// <summary>Horloge abstraite pour rester déterministe en test.</summary>
public interface IClock { DateTimeOffset UtcNow { get; } }

/// <summary>Écoute unique du retour navigateur.</summary>
public interface ILoopbackOAuthListener
{
    /// <summary>Attend le retour du prestataire ; toute autre issue annule proprement.</summary>
    Task<OAuthCallback> ListenAsync(string redirectUri, CancellationToken ct = default);
}
