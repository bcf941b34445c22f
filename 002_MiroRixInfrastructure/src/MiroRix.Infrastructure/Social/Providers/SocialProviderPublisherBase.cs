using MiroRix.Application.Social;
using MiroRix.Application.Social.Simulation;
using MiroRix.Domain.Social;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiroRix.Infrastructure.Social.Providers;

/// <summary>
///     Compartilhado pelo Facebook Pages, Instagram e Pinterest: o contrato de ISocialPublisher, o cliente HTTP e os
///     utilitários comuns. <c>GetTokenAsync</c> pede o token já válido ao ISocialTokenProvider — renovar fica lá —
///     e <c>ReadAsync</c> lê a resposta do provedor e a classifica.
/// </summary>
public abstract class SocialProviderPublisherBase(HttpClient http, SocialProviderConfig config, ISocialTokenProvider tokens) : ISocialPublisher
{
    /// <summary>
    /// Null properties are left out of serialized request bodies, so optional fields are omitted
    /// rather than sent as JSON null.
    /// </summary>
    protected static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    protected readonly HttpClient Http = http;
    protected readonly SocialProviderConfig Config = config;
    protected readonly ISocialTokenProvider Tokens = tokens;

    public abstract SocialNetwork Network { get; }

    /// <summary>Os limites do provedor — os mesmos usados pelo backend de simulação.</summary>
    public Task<ProviderCapabilities> GetCapabilitiesAsync(AccountRef account, CancellationToken ct = default)
        => Task.FromResult(FakeSocialPublisher.CapabilitiesFor(Network));

    /// <summary>Valida o conteúdo antes de publicar — o mesmo `PublishValidator` do backend de simulação, sem a matriz duplicada.</summary>
    public Task<ValidationResult> ValidateAsync(PublishPayload payload, CancellationToken ct = default)
        => Task.FromResult(PublishValidator.Validate(payload, FakeSocialPublisher.CapabilitiesFor(Network)));

    public abstract Task<PublishResult> PublishAsync(PublishPayload payload, CancellationToken ct = default);

    /// <summary>
    ///     Uma publicação que expirou sem resposta não pode virar `Failed` ou nova tentativa às cegas. O padrão é
    ///     seguro: a tentativa fica pendente de confirmação manual e nada é publicado de novo.
    /// </summary>
    public virtual Task<ReconcileResult> ReconcileAsync(PublishAttemptInfo attempt, CancellationToken ct = default)
        => Task.FromResult(new ReconcileResult(false, PublicationTargetState.UnknownOutcome, attempt.ProviderContainerId, null, true));

    protected string BuildUrl(string path) => $"{Config.ApiBaseUrl.TrimEnd('/')}/{Config.ApiVersion}/{path.TrimStart('/')}";

    protected async Task<string> GetTokenAsync(AccountRef account, CancellationToken ct)
        => await Tokens.GetAccessTokenAsync(account, ct);

    protected static string? PublicImageUrl(PublishPayload payload)
    {
        // Only the first media path is used; an empty list yields null, which TryCreate rejects.
        var media = payload.MediaPaths.FirstOrDefault();
        return Uri.TryCreate(media, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? media : null;
    }

    protected static PublishResult Fail(string code, PublishOutcome outcome, string correlationId)
        => new(false, null, null, outcome, code, correlationId);

    /// <summary>
    ///     `HttpClient.DefaultRequestHeaders` é compartilhado e mutá-lo entre publicações
    ///     concorrentes corrompe o header. Cada requisição leva o próprio header neste request object.
    /// </summary>
    protected HttpRequestMessage Bearer(HttpMethod method, string url, string token, HttpContent? content = null)
        => new(method, url)
        {
            Content = content,
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
        };

    /// <summary>Lê a resposta do provedor e a classifica com `ProviderError.Classify`.</summary>
    protected static async Task<(bool Ok, PublishOutcome Outcome, string ProviderCode, JsonElement Body)> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var content = await response.Content.ReadAsStringAsync(ct);

        // If the body is not JSON, body stays default (Undefined). StringField then returns null
        // for every field.
        var body = default(JsonElement);
        // An empty or whitespace body is parsed as "{}". Clone is needed because the document, and
        // the root element, are disposed when the using ends.
        try { using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(content) ? "{}" : content); body = doc.RootElement.Clone(); }
        catch { /* corpo não é JSON — os códigos do provedor não estão aí; o status HTTP basta */ }

        // The parsed body is returned on failure too, so callers can still read provider fields.
        if (response.IsSuccessStatusCode) return (true, PublishOutcome.Success, "", body);

        var (outcome, code) = ProviderError.Classify(response.StatusCode);
        return (false, outcome, code, body);
    }

    /// <summary>
    /// Only string values are returned. A numeric {"id": 123} gives null, as does a missing field
    /// or a non-object body.
    /// </summary>
    protected static string? StringField(JsonElement body, string name)
        => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var field) && field.ValueKind == JsonValueKind.String
            ? field.GetString()
            : null;
}
