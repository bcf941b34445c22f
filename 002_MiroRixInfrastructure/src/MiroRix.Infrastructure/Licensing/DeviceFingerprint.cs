using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace MiroRix.Infrastructure.Licensing;

/// <summary>Empreinte stable du poste (nom de machine, utilisateur, plateforme), liée aux jetons de licence.</summary>
public static class DeviceFingerprint
{
    public static string Compute()
    {
        var facts = string.Join('|', "MIRORIX", Environment.MachineName, Environment.UserName, RuntimeInformation.RuntimeIdentifier);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(facts.ToUpperInvariant())));
    }

    /// <summary>Vrai si l'empreinte du jeton est celle de ce poste ; un jeton sans empreinte n'est lié à aucun poste.</summary>
    public static bool Matches(string? hash) =>
        hash is not null && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(hash.ToLowerInvariant()), Encoding.ASCII.GetBytes(Compute()));
}
