using System.Security.Cryptography;

namespace MiroRix.Application.Connections;

/// <summary>A freshly generated local-bridge pairing code, shown once to the user.</summary>
public sealed record DevicePairingCode(string Code, DateTimeOffset ExpiresAt);
