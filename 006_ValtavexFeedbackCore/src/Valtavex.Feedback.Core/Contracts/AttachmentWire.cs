namespace Valtavex.Feedback.Core.Contracts;

/// <summary>Wire form of an attachment, with the bytes base64-encoded.</summary>
/// <param name="FileName">The original file name.</param>
/// <param name="ContentType">The MIME content type.</param>
/// <param name="ContentBase64">The raw bytes, base64-encoded.</param>
public sealed record AttachmentWire(string FileName, string ContentType, string ContentBase64);
