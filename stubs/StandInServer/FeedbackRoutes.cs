// Stands in for the Valtavex feedback service (the desktop's VALTAVEX_FEEDBACK_API, by default
// https://feedback-service.example), which can't be reached here. It answers POST api/feedback as
// FeedbackApiClient sends it: it checks the FeedbackSubmissionRequest against the shared FeedbackValidator
// rules and its consent flags, keeps it (in memory and as one JSON file per submission under the
// FeedbackStore folder) and returns a FeedbackReceiptResponse made from it. A repeated Idempotency-Key
// gets the receipt of the submission it first sent.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Options;
using Valtavex.Feedback.Core.Contracts;
using Valtavex.Feedback.Core.Models;
using Valtavex.Feedback.Core.Validation;

namespace StandInServer;

/// <summary>A kept submission: the receipt returned for it and the request as received.</summary>
public sealed record KeptFeedback(FeedbackReceiptResponse Receipt, FeedbackSubmissionRequest Submission);

public static class FeedbackRoutes
{
    private const string ReferenceAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    public static void MapFeedbackRoutes(this WebApplication app)
    {
        var folder = app.Configuration["FeedbackStore"] ?? Path.Combine(AppContext.BaseDirectory, "feedback");
        Directory.CreateDirectory(folder);
        var json = app.Services.GetRequiredService<IOptions<JsonOptions>>().Value.SerializerOptions;
        var kept = new Dictionary<string, KeptFeedback>();
        var gate = new SemaphoreSlim(1, 1);

        app.MapPost("/api/feedback", async (HttpRequest http, FeedbackSubmissionRequest request) =>
        {
            if (http.Headers["Idempotency-Key"] != request.ClientRequestId || request.ClientRequestId.Length == 0)
                return Results.Text("L'en-tête Idempotency-Key doit reprendre clientRequestId.", statusCode: 400);
            var errors = Check(request);
            if (errors.Count > 0)
                return Results.Text(string.Join(" ", errors), statusCode: 400);

            await gate.WaitAsync();
            try
            {
                if (kept.TryGetValue(request.ClientRequestId, out var earlier))
                    return Results.Ok(earlier.Receipt);
                var entry = new KeptFeedback(
                    new FeedbackReceiptResponse(ReferenceFor(request), "received", DateTimeOffset.UtcNow), request);
                await File.WriteAllTextAsync(
                    Path.Combine(folder, entry.Receipt.PublicReference + ".json"), JsonSerializer.Serialize(entry, json));
                kept[request.ClientRequestId] = entry;
                return Results.Ok(entry.Receipt);
            }
            finally { gate.Release(); }
        });
    }

    private static List<string> Check(FeedbackSubmissionRequest request)
    {
        var errors = new List<string>();
        var draft = new FeedbackDraft
        {
            Kind = request.Kind,
            Title = request.Title,
            Description = request.Description,
            Rating = request.Rating,
            ContactEmail = request.ContactEmail,
        };
        foreach (var a in request.Attachments)
        {
            try
            {
                draft.Attachments.Add(new FeedbackAttachment
                {
                    FileName = a.FileName, ContentType = a.ContentType, Content = Convert.FromBase64String(a.ContentBase64)
                });
            }
            catch (FormatException) { errors.Add($"« {a.FileName} » : contenu base64 invalide."); }
        }

        errors.AddRange(FeedbackValidator.Validate(draft).Errors.Select(e => e.Message));
        if (request.Attachments.Count > 0 && !request.Consent.HasFlag(ConsentFlags.IncludeAttachments))
            errors.Add("Pièces jointes envoyées sans consentement.");
        if (request.Diagnostics is not null && !request.Consent.HasFlag(ConsentFlags.IncludeDiagnostics))
            errors.Add("Diagnostics envoyés sans consentement.");
        if (request.ContactEmail is not null && !request.Consent.HasFlag(ConsentFlags.AllowContact))
            errors.Add("Adresse de contact envoyée sans consentement.");
        return errors;
    }

    // FB-<year>-<six characters drawn from the submission's client request id>, e.g. FB-2026-7K4M2Q.
    private static string ReferenceFor(FeedbackSubmissionRequest request)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(request.ClientRequestId));
        var code = new string(hash.Take(6).Select(b => ReferenceAlphabet[b % ReferenceAlphabet.Length]).ToArray());
        return $"FB-{DateTimeOffset.UtcNow.Year}-{code}";
    }
}
