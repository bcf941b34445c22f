/*
 * Keeps a single license token in one file: the token's UTF-8 bytes go through the shared protect
 * transform before writing and through the reverse transform after reading. Saving replaces the
 * file as a whole, and clearing deletes it.
 */
using System.Text;
using MiroRix.Application.Licensing;

namespace MiroRix.Infrastructure.Licensing;

/// <summary>Jeton de licence chiffré par l'utilisateur Windows (DPAPI).</summary>
public sealed class WindowsLicenseStore : ILicenseStore
{
    private readonly string path;

    public WindowsLicenseStore(string path) => this.path = path;

    // Même protection DPAPI que la session Etsy (Windows uniquement).
    private static byte[] Transform(byte[] input, bool protect) =>
        MiroRix.Infrastructure.Etsy.WindowsEtsySessionStore.Transform(input, protect);

    public async Task<string?> LoadTokenAsync()
    {
        // A missing file means no token has been stored, so callers get null rather than an
        // exception.
        if (!File.Exists(path)) return null;
        return Encoding.UTF8.GetString(Transform(await File.ReadAllBytesAsync(path), false));
    }

    public async Task SaveTokenAsync(string token)
    {
        var encrypted = Transform(Encoding.UTF8.GetBytes(token), true);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The encrypted bytes are first written to a randomly named sibling file and then moved
        // over the target. An interrupted write therefore leaves the previous token file intact.
        // The finally block only finds the temporary file when the write or the move failed.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllBytesAsync(temp, encrypted);
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public Task ClearAsync()
    {
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }
}
