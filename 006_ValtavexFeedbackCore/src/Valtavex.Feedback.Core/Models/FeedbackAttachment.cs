namespace Valtavex.Feedback.Core.Models;

/// <summary>A user-supplied screenshot or log file to attach to a report.</summary>
public sealed record FeedbackAttachment
{
    /// <summary>Gets the original file name, without any path.</summary>
    public required string FileName { get; init; }

    /// <summary>Gets the MIME content type.</summary>
    public required string ContentType { get; init; }

    /// <summary>Gets the raw bytes.</summary>
    public required byte[] Content { get; init; }

    /// <summary>Gets the content length in bytes.</summary>
    public long ByteLength => Content.Length;
}
