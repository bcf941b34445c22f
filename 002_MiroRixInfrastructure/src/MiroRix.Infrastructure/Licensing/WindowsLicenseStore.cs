using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using MiroRix.Application.Licensing;

namespace MiroRix.Infrastructure.Licensing;

/// <summary>Jeton de licence chiffré par l'utilisateur Windows (DPAPI).</summary>
public sealed class WindowsLicenseStore : ILicenseStore
{
    private readonly string path;

    public WindowsLicenseStore(string path) => this.path = path;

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

    private static byte[] Transform(byte[] input, bool protect)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("La protection de la licence nécessite Windows.");
        var blob = new Blob { Size = input.Length, Data = Marshal.AllocHGlobal(input.Length) };
        var output = new Blob();
        try
        {
            Marshal.Copy(input, 0, blob.Data, input.Length);
            var ok = protect
                ? CryptProtectData(ref blob, "SEO Studio Licence", nint.Zero, nint.Zero, nint.Zero, 1, out output)
                : CryptUnprotectData(ref blob, nint.Zero, nint.Zero, nint.Zero, nint.Zero, 1, out output);
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(blob.Data);
            if (output.Data != nint.Zero) LocalFree(output.Data);
        }
    }

    public async Task<string?> LoadTokenAsync()
    {
        if (!File.Exists(path)) return null;
        return Encoding.UTF8.GetString(Transform(await File.ReadAllBytesAsync(path), false));
    }

    public async Task SaveTokenAsync(string token)
    {
        var encrypted = Transform(Encoding.UTF8.GetBytes(token), true);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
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
