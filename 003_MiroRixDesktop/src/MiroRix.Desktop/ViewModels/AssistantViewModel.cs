/*
 * Immutable records that carry assistant messages and listing choices identified by id.
 */
using System;

namespace MiroRix.Desktop.ViewModels;

public partial record AssistantMessage(string Author, string Content, bool IsUser)
{
    /// <summary>
    /// Set once at creation from local 24-hour time, e.g. "14:05".
    /// </summary>
    public string Timestamp { get; } = DateTime.Now.ToString("HH:mm");
}

public partial record AssistantListingChoice(int Id, string Title);
