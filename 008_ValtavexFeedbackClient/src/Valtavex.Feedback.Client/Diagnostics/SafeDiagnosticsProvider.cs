using System.Runtime.InteropServices;
using Valtavex.Feedback.Core.Models;
using Valtavex.Feedback.Core.Redaction;

namespace Valtavex.Feedback.Client.Diagnostics;

/// <summary>
/// Construit le bloc de diagnostic sûr embarqué au retour. Aucune donnée sensible : pas de
/// chemin absolu, nom d'utilisateur ni token ; journal caviardé à la source.
/// </summary>
public sealed class SafeDiagnosticsProvider
{
    /// <param name="rawLogLines">
    /// Journal brut éventuel ; il est caviardé avant d'être joint au retour.
    /// </param>
    public SafeDiagnostics Build(
        string appId,
        string appVersion,
        ReleaseChannel channel,
        string module,
        bool includeRedactedLog,
        IEnumerable<string>? rawLogLines = null,
        string? appCulture = null)
    {
        // The log is added only when it is requested and lines are supplied. Otherwise it is an
        // empty array, never null. OS, architecture and UTC time are read at each call.
        return new SafeDiagnostics
        {
            AppId = appId,
            AppVersion = appVersion,
            ReleaseChannel = channel,
            Module = module,
            OperatingSystem = RuntimeInformation.OSDescription,
            Architecture = RuntimeInformation.OSArchitecture.ToString(),
            AppCulture = appCulture,
            TimestampUtc = DateTimeOffset.UtcNow,
            RedactedLog = includeRedactedLog && rawLogLines is not null
                ? LogRedactor.Redact(rawLogLines)
                : Array.Empty<string>()
        };
    }
}
