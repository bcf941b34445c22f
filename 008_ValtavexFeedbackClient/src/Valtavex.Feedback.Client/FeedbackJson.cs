using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valtavex.Feedback.Client;

/// <summary>
/// Options JSON partagées (camelCase, enums par nom) pour l'API et le brouillon local.
/// </summary>
public static class FeedbackJson
{
    /// <summary>
    /// Nulls are left out on write and enums use their names, for both requests and saved drafts.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
}
