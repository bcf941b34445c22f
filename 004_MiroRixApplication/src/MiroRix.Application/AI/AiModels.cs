/*
 * Carries per-session AI settings, one conversation turn, the listing context a reply draws on,
 * and the contract that turns a conversation and a listing into an assistant reply.
 */
namespace MiroRix.Application.AI;

public class AiSessionSettings
{
    public string ApiKey { get; set; } = "";
    public string Model { get; set; } = "gpt-4.1-mini";
}

public record AssistantTurn(string Role, string Content);
public record AssistantListingContext(string Title, string Description, IReadOnlyList<string> Tags, string Materials);

public interface IAiAssistantService
{
    Task<string> ReplyAsync(string apiKey, string model, IReadOnlyList<AssistantTurn> conversation, AssistantListingContext listing, CancellationToken cancellationToken);
}
