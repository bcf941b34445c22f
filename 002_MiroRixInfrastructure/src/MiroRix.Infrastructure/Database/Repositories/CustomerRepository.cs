/*
 * Reads and updates a shop's customers through a DbContextSource built either from a context
 * factory or from one caller-supplied AppDbContext.
 */
using Microsoft.EntityFrameworkCore;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Infrastructure.Database.Repositories;

public class CustomerRepository : ICustomerRepository
{
    private readonly DbContextSource _db;

    public CustomerRepository(IDbContextFactory<AppDbContext> dbFactory) => _db = new(dbFactory);
    public CustomerRepository(AppDbContext db) => _db = new(db);

    /// <summary>
    /// Customers of one shop, highest TotalOrders first, loaded without tracking so edits to the
    /// results are not saved.
    /// </summary>
    public Task<List<Customer>> GetCustomersAsync(int shopId) => _db.QueryAsync(db =>
        db.Customers.AsNoTracking()
            .Where(c => c.ShopId == shopId)
            .OrderByDescending(c => c.TotalOrders)
            .ToListAsync());

    public Task<Customer?> GetByIdAsync(int customerId) => _db.QueryAsync(db =>
        db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == customerId));

    public Task UpdateNotesAsync(int customerId, string? notes) => _db.RunAsync(async db =>
    {
        var customer = await db.Customers.FirstOrDefaultAsync(c => c.Id == customerId);
        // An unknown id is a silent no-op; the entity is loaded tracked, so saving writes only
        // PrivateNotes, and a null value clears the notes.
        if (customer == null) return;
        customer.PrivateNotes = notes;
        await db.SaveChangesAsync();
    });
}
