namespace Valtavex.Feedback.Core.Validation;

/// <summary>A single validation failure.</summary>
/// <param name="Field">The draft field the error refers to.</param>
/// <param name="Message">The message shown to the user.</param>
public sealed record ValidationError(string Field, string Message);
