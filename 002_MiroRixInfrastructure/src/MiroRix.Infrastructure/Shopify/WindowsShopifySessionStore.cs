/*
 * Keeps a single ShopifySession in a file encrypted with Windows DPAPI, reached through P/Invoke
 * into crypt32. SaveAsync serializes the session to JSON, encrypts it, and replaces the file
 * through a temporary copy. LoadAsync decrypts the file and deserializes it. Plaintext byte arrays
 * and unmanaged buffers are zeroed once used, and DeleteAsync removes the file.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using MiroRix.Application.Shopify;

namespace MiroRix.Infrastructure.Shopify;

public sealed class WindowsShopifySessionStore(string path) : IShopifySessionStore
{
    /// <summary>
    /// Blob has the native data-blob layout, a byte count followed by a pointer. Sequential layout
    /// keeps that field order for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int Size; public IntPtr Data; }
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Copies input into unmanaged memory, runs protect or unprotect, and copies the output back
    /// into a managed array. On failure it throws Win32Exception with the last Win32 error code.
    /// </summary>
    private static byte[] Transform(byte[] input, bool protect)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("La protection des identifiants nécessite Windows.");
        var inBlob = new Blob { Size = input.Length, Data = Marshal.AllocHGlobal(input.Length) };
        Blob outBlob = default;
        try
        {
            Marshal.Copy(input, 0, inBlob.Data, input.Length);
            if (!(protect
                ? CryptProtectData(ref inBlob, "SEO Studio Shopify", nint.Zero, nint.Zero, nint.Zero, 1, out outBlob)
                : CryptUnprotectData(ref inBlob, nint.Zero, nint.Zero, nint.Zero, nint.Zero, 1, out outBlob)))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var result = new byte[outBlob.Size];
            Marshal.Copy(outBlob.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            // The input copy is wiped and freed even on failure. The output buffer is owned by the
            // API and released with LocalFree; the null check covers a failed call that allocated
            // nothing.
            for (var i = 0; i < input.Length; i++) Marshal.WriteByte(inBlob.Data, i, 0);
            Marshal.FreeHGlobal(inBlob.Data);
            if (outBlob.Data != nint.Zero)
            {
                for (var i = 0; i < outBlob.Size; i++) Marshal.WriteByte(outBlob.Data, i, 0);
                LocalFree(outBlob.Data);
            }
        }
    }
    public async Task<ShopifySession?> LoadAsync()
    {
        // No file means no saved session, so null is returned rather than an exception.
        if (!File.Exists(path)) return null;
        var decrypted = Transform(await File.ReadAllBytesAsync(path), false);
        try { return JsonSerializer.Deserialize<ShopifySession>(decrypted); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(decrypted); }
    }
    public async Task SaveAsync(ShopifySession session)
    {
        // These calls are made only for their checks and their results are discarded; they run
        // before anything is serialized or written.
        ShopifyAddress.Backend(session.BackendUrl); ShopifyAddress.Shop(session.ShopDomain);
        var plain = JsonSerializer.SerializeToUtf8Bytes(session);
        byte[] encrypted;
        try { encrypted = Transform(plain, true); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name keeps concurrent saves from clashing. The overwriting move
        // replaces the old file only after a complete write, and the finally block deletes a
        // leftover temporary file if the write or move failed.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try { await File.WriteAllBytesAsync(temp, encrypted); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public Task DeleteAsync()
    {
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }
}
