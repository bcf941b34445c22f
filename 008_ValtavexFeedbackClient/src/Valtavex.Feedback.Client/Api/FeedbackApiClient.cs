/*
 * Sends a feedback draft to the server as a JSON POST and turns the reply into a receipt.
 * SubmitAsync first maps the draft through ToRequest, which trims text and keeps contact email,
 * diagnostics and attachments only when the matching consent flag is set. Transport errors become
 * a FeedbackSubmissionException marked as a network failure, except cancellation requested by the
 * caller. A refused status or a reply without a public reference raises the same exception marked
 * as non-network.
 */
using System.Net.Http.Json;
using Valtavex.Feedback.Core.Contracts;
using Valtavex.Feedback.Core.Models;

namespace Valtavex.Feedback.Client.Api;

/// <summary>
/// Client HTTP du flux de retour : POST /api/feedback avec en-tête
/// Idempotency-Key et une <see cref="HttpClient"/> fourni (DI).
/// </summary>
public sealed class FeedbackApiClient : IFeedbackSubmissionService
{
    private readonly HttpClient _http;

    public FeedbackApiClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<FeedbackReceipt> SubmitAsync(FeedbackDraft draft, CancellationToken ct = default)
    {
        var request = ToRequest(draft);

        HttpResponseMessage response;
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, "api/feedback")
            {
                Content = JsonContent.Create(request, options: FeedbackJson.Options)
            };
            // The draft's ClientRequestId is sent both here and in the body, so resubmitting the
            // same draft repeats the same key; TryAddWithoutValidation skips header format checks.
            message.Headers.TryAddWithoutValidation("Idempotency-Key", draft.ClientRequestId);
            response = await _http.SendAsync(message, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation asked for by the caller's token is rethrown as is; a cancellation
            // with an untriggered token, such as an HttpClient timeout, is reported as a network
            // failure.
            throw;
        }
        catch (Exception ex)
        {
            throw new FeedbackSubmissionException("Le retour n'a pas pu être envoyé (réseau indisponible).", isNetworkFailure: true, ex);
        }

        if (!response.IsSuccessStatusCode)
        {
            var detail = await SafeReadAsync(response, ct);
            throw new FeedbackSubmissionException(
                $"Le serveur a refusé le retour (HTTP {(int)response.StatusCode}). {detail}".Trim(), isNetworkFailure: false);
        }

        var payload = await response.Content.ReadFromJsonAsync<FeedbackReceiptResponse>(FeedbackJson.Options, ct);
        if (payload is null || string.IsNullOrWhiteSpace(payload.PublicReference))
        {
            throw new FeedbackSubmissionException("Réponse du serveur invalide : aucune référence reçue.", isNetworkFailure: false);
        }

        return new FeedbackReceipt
        {
            PublicReference = payload.PublicReference,
            Status = payload.Status,
            CreatedAtUtc = payload.CreatedAtUtc
        };
    }

    private static FeedbackSubmissionRequest ToRequest(FeedbackDraft draft)
    {
        // Without attachment consent an empty list, not null, is sent, while refused diagnostics
        // and contact email become null and are left out by the WhenWritingNull option.
        bool allowAttachments = draft.Consent.HasFlag(ConsentFlags.IncludeAttachments);
        bool allowDiag = draft.Consent.HasFlag(ConsentFlags.IncludeDiagnostics);

        return new FeedbackSubmissionRequest
        {
            Kind = draft.Kind,
            AppId = draft.AppId,
            AppVersion = draft.AppVersion,
            ReleaseChannel = draft.ReleaseChannel,
            Module = draft.Module,
            Title = draft.Title.Trim(),
            Description = draft.Description.Trim(),
            Steps = Trim(draft.Steps),
            Expected = Trim(draft.Expected),
            Actual = Trim(draft.Actual),
            Impact = draft.Impact,
            Rating = draft.Rating,
            ContactEmail = draft.Consent.HasFlag(ConsentFlags.AllowContact) ? Trim(draft.ContactEmail) : null,
            Consent = draft.Consent,
            Diagnostics = allowDiag ? draft.Diagnostics : null,
            Attachments = allowAttachments
                ? draft.Attachments.Select(a => new AttachmentWire(a.FileName, a.ContentType, Convert.ToBase64String(a.Content))).ToList()
                : new List<AttachmentWire>(),
            ClientRequestId = draft.ClientRequestId
        };
    }

    /// <summary>
    /// Null or blank strings map to null, e.g. "  " gives null and " a " gives "a"; Title and
    /// Description call Trim directly, so they must be non-null.
    /// </summary>
    private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static async Task<string> SafeReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var content = await response.Content.ReadAsStringAsync(ct);
            // Keeps at most the first 400 characters of the error body; a failed read yields an
            // empty string, and the Trim in the message then drops the trailing space.
            return content.Length > 400 ? content[..400] : content;
        }
        catch
        {
            return string.Empty;
        }
    }
}
