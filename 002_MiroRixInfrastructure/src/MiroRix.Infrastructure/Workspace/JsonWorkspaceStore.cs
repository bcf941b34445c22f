/*
 * Keeps each collection as an indented JSON array in "{directory}/{collection}.json", using web
 * (camelCase) naming. Loading returns an empty list when the file is absent or holds null. Saving
 * writes a temp file first and then moves it over the target, so an interrupted save leaves the
 * previous file in place.
 */
using System.Text.Json;
using MiroRix.Application.Workspace;

namespace MiroRix.Infrastructure.Workspace;

/// <summary>Travail en cours rangé sur le poste : un fichier JSON par collection dans le dossier donné.</summary>
public sealed class JsonWorkspaceStore : IWorkspaceStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _directory;

    public JsonWorkspaceStore(string directory) => _directory = directory;

    private string FileOf(string collection) => Path.Combine(_directory, collection + ".json");

    public async Task<List<T>> LoadAsync<T>(string collection)
    {
        var path = FileOf(collection);
        if (!File.Exists(path)) return [];
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<List<T>>(stream, Options) ?? [];
    }

    public async Task SaveAsync<T>(string collection, IReadOnlyCollection<T> items)
    {
        Directory.CreateDirectory(_directory);
        var path = FileOf(collection);
        // The GUID suffix stops two concurrent saves of the same collection from sharing one temp
        // file.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var stream = File.Create(temp))
                await JsonSerializer.SerializeAsync(stream, items, Options);
            File.Move(temp, path, true);
        }
        finally
        {
            // The temp file is left only when writing or moving failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
