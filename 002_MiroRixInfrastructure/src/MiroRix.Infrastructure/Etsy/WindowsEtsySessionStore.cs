/*
 * Keeps the Etsy session in one file, serialized to JSON and encrypted with the Windows data
 * protection API. Transform throws on other systems. Plaintext bytes are wiped once used, and each
 * save writes a temporary file that then replaces the target.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using MiroRix.Application.Etsy;

namespace MiroRix.Infrastructure.Etsy;

public sealed class WindowsEtsySessionStore : IEtsySessionStore
{
    private readonly string path;

    public WindowsEtsySessionStore(string path) => this.path = path;

    /// <summary>
    /// Same layout as the native data blob: a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Size;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string description, nint entropy,
        nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy,
        nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    internal static byte[] Transform(byte[] input, bool protect)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("La protection des identifiants nécessite Windows.");
        var blob = new Blob { Size = input.Length, Data = Marshal.AllocHGlobal(input.Length) };
        var output = new Blob();
        try
        {
            Marshal.Copy(input, 0, blob.Data, input.Length);
            var ok = protect
                ? CryptProtectData(ref blob, "SEO Studio Etsy", nint.Zero, nint.Zero, nint.Zero, 1, out output)
                : CryptUnprotectData(ref blob, nint.Zero, nint.Zero, nint.Zero, nint.Zero, 1, out output);
            // A native failure surfaces as a Win32Exception carrying the last error code.
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            // Both buffers are zeroed before release. The input copy is freed with FreeHGlobal to
            // match AllocHGlobal, and the output, allocated by the native call, is freed with
            // LocalFree. A failed call leaves output.Data at zero.
            for (var i = 0; i < input.Length; i++) Marshal.WriteByte(blob.Data, i, 0);
            Marshal.FreeHGlobal(blob.Data);
            if (output.Data != nint.Zero)
            {
                for (var i = 0; i < output.Size; i++) Marshal.WriteByte(output.Data, i, 0);
                LocalFree(output.Data);
            }
        }
    }

    public async Task<EtsySession?> LoadAsync()
    {
        // A missing file means no session; a file that fails to decrypt throws instead.
        if (!File.Exists(path)) return null;
        var encrypted = await File.ReadAllBytesAsync(path);
        var json = Transform(encrypted, false);
        try { return System.Text.Json.JsonSerializer.Deserialize<EtsySession>(json); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(json); }
    }

    public async Task SaveAsync(EtsySession session)
    {
        // The backend URL must parse as an absolute Uri and pass ValidateBackend before anything
        // is encrypted or written.
        _ = EtsyAuthorizationRequest.ValidateBackend(new Uri(session.BackendUrl));
        var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(session);
        byte[] encrypted;
        try
        {
            encrypted = Transform(json, true);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(json);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each save gets a unique temporary name. Moving it over the target with overwrite
        // replaces the old file only after the new bytes are fully written.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllBytesAsync(temp, encrypted);
            File.Move(temp, path, true);
        }
        finally
        {
            // Removes the temporary file if the write or the move failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public Task DeleteAsync()
    {
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }
}
