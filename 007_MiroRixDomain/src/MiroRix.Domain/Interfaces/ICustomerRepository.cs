using MiroRix.Domain.Entities;

namespace MiroRix.Domain.Interfaces;

public interface ICustomerRepository
{
    /// <summary>List the connected shop's customers, newest first.</summary>
    Task<List<Customer>> GetCustomersAsync(int shopId);
    /// <summary>
    /// The result is nullable, so callers must check for a missing customer before use.
    /// </summary>
    Task<Customer?> GetByIdAsync(int customerId);

    /// <summary>Save the free-text private note. Stored locally; never pushed to Etsy.</summary>
    Task UpdateNotesAsync(int customerId, string? notes);
}
