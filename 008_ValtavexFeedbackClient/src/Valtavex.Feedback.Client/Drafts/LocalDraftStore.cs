/*
 * Keeps each feedback draft as one JSON file named after its sanitized ClientRequestId, in a
 * per-app folder under local application data or a given root, so an interrupted entry can be
 * resumed. SaveAsync stamps LastModifiedUtc and writes under a semaphore; load, list and delete do
 * not take it. ListAsync skips unreadable files and returns the newest first, and DeleteAsync
 * ignores errors.
 */
using System.Text.Json;
using Valtavex.Feedback.Core.Contracts;
using Valtavex.Feedback.Core.Models;

namespace Valtavex.Feedback.Client.Drafts;

/// <summary>
/// Persistance locale des brouillons (JSON) pour reprendre à froid une saisie interrompue,
/// y compris après un crash. Isolée par application : %LOCALAPPDATA%/Valtavex/Feedback/{appId}/drafts.
/// </summary>
public sealed class LocalDraftStore : ILocalDraftStore
{
    private readonly string _dir;
    /// <summary>
    /// Allows one save at a time within this instance only; another instance using the same folder
    /// does not share it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalDraftStore(string appId, string? rootOverride = null)
    {
        var root = rootOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Valtavex", "Feedback");
        _dir = Path.Combine(root, Sanitize(appId), "drafts");
    }

    public async Task SaveAsync(FeedbackDraft draft, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(_dir);
            draft.LastModifiedUtc = DateTimeOffset.UtcNow;
            var json = JsonSerializer.Serialize(draft, FeedbackJson.Options);
            // The file is overwritten in place, so saving the same draft again keeps a single file
            // for its request id.
            await File.WriteAllTextAsync(PathFor(draft.ClientRequestId), json, ct);
        }
        finally { _gate.Release(); }
    }

    public async Task<FeedbackDraft?> LoadAsync(string clientRequestId, CancellationToken ct = default)
    {
        var path = PathFor(clientRequestId);
        // A missing file returns null, but a corrupt file makes Deserialize throw here, unlike
        // ListAsync, which skips it.
        if (!File.Exists(path)) return null;
        var json = await File.ReadAllTextAsync(path, ct);
        return JsonSerializer.Deserialize<FeedbackDraft>(json, FeedbackJson.Options);
    }

    public async Task<IReadOnlyList<FeedbackDraft>> ListAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(_dir)) return Array.Empty<FeedbackDraft>();
        var list = new List<FeedbackDraft>();
        foreach (var file in Directory.EnumerateFiles(_dir, "*.json"))
        {
            try
            {
                var json = await File.ReadAllTextAsync(file, ct);
                var draft = JsonSerializer.Deserialize<FeedbackDraft>(json, FeedbackJson.Options);
                if (draft is not null) list.Add(draft);
            }
            catch
            {
                // Brouillon corrompu : ignoré silencieusement (jamais de crash UI).
            }
        }
        return list.OrderByDescending(d => d.LastModifiedUtc).ToList();
    }

    public Task DeleteAsync(string clientRequestId, CancellationToken ct = default)
    {
        var path = PathFor(clientRequestId);
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best-effort */ }
        return Task.CompletedTask;
    }

    private string PathFor(string clientRequestId) =>
        Path.Combine(_dir, Sanitize(clientRequestId) + ".json");

    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character invalid in a file name becomes '_', e.g. "a/b" gives "a_b"; if the result
        // is blank, "default" is used instead.
        var clean = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return string.IsNullOrWhiteSpace(clean) ? "default" : clean;
    }
}
