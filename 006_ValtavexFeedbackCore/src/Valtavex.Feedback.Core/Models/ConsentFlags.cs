namespace Valtavex.Feedback.Core.Models;

// Independent opt-ins that can be combined.
[Flags]
public enum ConsentFlags
{
    /// <summary>
    /// Zero means no consent; HasFlag(None) is always true, so never test it.
    /// </summary>
    None               = 0,
    IncludeDiagnostics = 1 << 0,
    IncludeAttachments = 1 << 1,
    AllowContact       = 1 << 2
}
