/*
 * Loads and saves typed item lists by collection name, saving the whole collection at once.
 */
namespace MiroRix.Application.Workspace;

public interface IWorkspaceStore
{
    Task<List<T>> LoadAsync<T>(string collection);
    Task SaveAsync<T>(string collection, IReadOnlyCollection<T> items);
}
