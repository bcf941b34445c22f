/*
 * Key/value settings store over the AppSettings table, usable with a context factory or one shared
 * context.
 */
using Microsoft.EntityFrameworkCore;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Infrastructure.Database.Repositories;

public class AppSettingRepository : IAppSettingRepository
{
    private readonly DbContextSource _db;

    public AppSettingRepository(IDbContextFactory<AppDbContext> dbFactory)
        => _db = new DbContextSource(dbFactory);

    public AppSettingRepository(AppDbContext db) => _db = new DbContextSource(db);

    /// <summary>
    /// Gives null when no row has the key.
    /// </summary>
    public Task<string?> GetAsync(string key) => _db.QueryAsync(async db =>
        (await db.AppSettings.FirstOrDefaultAsync(s => s.Key == key))?.Value);

    public Task SetAsync(string key, string value) => _db.RunAsync(async db =>
    {
        var setting = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == key);
        // Inserts when the key is new; otherwise overwrites the value and stamps UpdatedAt in UTC.
        // New rows keep whatever UpdatedAt the entity defaults to.
        if (setting == null)
        {
            db.AppSettings.Add(new AppSetting { Key = key, Value = value });
        }
        else
        {
            setting.Value = value;
            setting.UpdatedAt = DateTimeOffset.UtcNow;
        }
        await db.SaveChangesAsync();
    });
}
