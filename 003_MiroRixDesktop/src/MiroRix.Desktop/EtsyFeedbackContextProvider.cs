/*
 * Supplies the feedback library with a fixed app id, version and release channel, plus a
 * diagnostics snapshot built from the runtime's OS, architecture and UI culture. The log list is
 * always empty, whatever includeRedactedLog says.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Valtavex.Feedback.Core.Contracts;
using Valtavex.Feedback.Core.Models;

namespace MiroRix.Desktop;

public sealed class EtsyFeedbackContextProvider : IFeedbackContextProvider
{
    public string AppId => "etsy-studio";
    public string AppVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    public ReleaseChannel ReleaseChannel => ReleaseChannel.Stable;
    /// <summary>
    /// Settable by callers and copied into Module whenever a snapshot is taken.
    /// </summary>
    public string? CurrentModule { get; set; }
    public string? AccentColor => "#F1641E";

    /// <summary>
    /// Built synchronously and returned as a completed task; the timestamp is taken fresh on each
    /// call.
    /// </summary>
    public Task<SafeDiagnostics> GetSafeDiagnosticsAsync(
        bool includeRedactedLog, CancellationToken ct = default) =>
        Task.FromResult(new SafeDiagnostics
        {
            AppId = AppId,
            AppVersion = AppVersion,
            ReleaseChannel = ReleaseChannel,
            Module = CurrentModule,
            OperatingSystem = RuntimeInformation.OSDescription,
            Architecture = RuntimeInformation.OSArchitecture.ToString(),
            AppCulture = CultureInfo.CurrentUICulture.Name,
            TimestampUtc = DateTimeOffset.UtcNow,
            RedactedLog = Array.Empty<string>()
        });
}
