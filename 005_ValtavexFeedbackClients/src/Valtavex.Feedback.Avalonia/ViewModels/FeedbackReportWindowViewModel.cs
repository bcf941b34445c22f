/*
 * Defines a record pairing a FeedbackImpact value with its text label.
 */
using Valtavex.Feedback.Core.Models;

namespace Valtavex.Feedback.Avalonia.ViewModels;

public sealed record ImpactOption(FeedbackImpact Value, string Label);
