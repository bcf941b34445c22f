/*
 * Loads, saves and deletes the single stored Etsy session; loading can return no session.
 */
namespace MiroRix.Application.Etsy;

public interface IEtsySessionStore
{
    Task<EtsySession?> LoadAsync();
    Task SaveAsync(EtsySession session);
    Task DeleteAsync();
}
