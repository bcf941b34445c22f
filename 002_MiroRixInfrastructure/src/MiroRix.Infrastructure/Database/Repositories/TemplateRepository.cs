/*
 * Lists, adds, updates and deletes templates, with each write saved immediately by its own
 * SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Infrastructure.Database.Repositories;

public class TemplateRepository : ITemplateRepository
{
    private readonly DbContextSource _db;

    public TemplateRepository(IDbContextFactory<AppDbContext> dbFactory) => _db = new(dbFactory);
    public TemplateRepository(AppDbContext db) => _db = new(db);

    /// <summary>
    /// Returns every template, highest Id first.
    /// </summary>
    public Task<List<Template>> GetAllAsync() => _db.QueryAsync(db =>
        db.Templates.OrderByDescending(t => t.Id).ToListAsync());

    public Task AddAsync(Template template) => _db.RunAsync(async db =>
    {
        db.Templates.Add(template);
        await db.SaveChangesAsync();
    });

    public Task UpdateAsync(Template template) => _db.RunAsync(async db =>
    {
        // Stamps UpdatedAt in UTC on the caller's object, then Update marks the whole entity
        // modified, so every column is written, not just changed ones.
        template.UpdatedAt = DateTimeOffset.UtcNow;
        db.Templates.Update(template);
        await db.SaveChangesAsync();
    });

    public Task DeleteAsync(int id) => _db.RunAsync(async db =>
    {
        // FindAsync can return an already tracked instance without a query; a missing id leaves
        // nothing to remove and no save happens.
        var template = await db.Templates.FindAsync(id);
        if (template != null)
        {
            db.Templates.Remove(template);
            await db.SaveChangesAsync();
        }
    });
}
