/*
 * Async key-value store for string settings; a read may return null.
 */
namespace MiroRix.Domain.Interfaces;

public interface IAppSettingRepository
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
}
