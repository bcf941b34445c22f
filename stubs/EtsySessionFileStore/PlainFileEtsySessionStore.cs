// Stands in, off Windows, for WindowsEtsySessionStore, whose DPAPI protection exists only on Windows.
// THIS IS NO PROTECTION: the Etsy session (its access and refresh tokens) is kept as plain JSON in one file,
// readable by anyone who can read that file. The program uses it only when the system is not Windows.
using System.Text.Json;
using MiroRix.Application.Etsy;

namespace EtsySessionFileStore;

public sealed class PlainFileEtsySessionStore(string path) : IEtsySessionStore
{
    public async Task<EtsySession?> LoadAsync()
    {
        if (!File.Exists(path)) return null;
        await using var file = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<EtsySession>(file);
    }

    public async Task SaveAsync(EtsySession session)
    {
        _ = EtsyAuthorizationRequest.ValidateBackend(new Uri(session.BackendUrl));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllBytesAsync(temp, JsonSerializer.SerializeToUtf8Bytes(session));
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public Task DeleteAsync()
    {
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }
}
