using MiroRix.Domain.Entities;

namespace MiroRix.Domain.Interfaces;

/// <summary>
/// Create, read, update and delete operations for Template entities; delete takes only the id.
/// </summary>
public interface ITemplateRepository
{
    Task<List<Template>> GetAllAsync();
    Task AddAsync(Template template);
    Task UpdateAsync(Template template);
    Task DeleteAsync(int id);
}
