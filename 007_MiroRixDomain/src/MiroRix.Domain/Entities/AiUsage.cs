/*
 * Records one AI usage entry: the provider, the feature, the tokens consumed and whether IsByok
 * applied.
 */
namespace MiroRix.Domain.Entities;

public class AiUsage : BaseEntity
{
    public string Provider { get; set; } = string.Empty;
    public string Feature { get; set; } = string.Empty;
    public int TokensUsed { get; set; }
    public bool IsByok { get; set; }
}
