/*
 * Key/value setting entity; Key defaults to empty and Value may be null.
 */
namespace MiroRix.Domain.Entities;

public class AppSetting : BaseEntity
{
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
}
