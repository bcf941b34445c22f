using MiroRix.Domain.Social;

namespace MiroRix.Application.Social;

/// <summary>Одно целевое назначение: аккаунт + контент + (опционально) расписание.</summary>
public sealed record PublicationTargetRequest(
	AccountRef Account,
	string? Title,
	string Text,
	string Link,
	string? AltText,
	IReadOnlyList<string> MediaPaths,
	DateTimeOffset? ScheduledAtUtc,
	string? TimezoneId);

/// <summary>Запрос на создание публикации: каркас (scope по магазину) + цели + опциональный снимок товара.</summary>
public sealed record PublicationRequest(
	string ShopKey,
	string ProductId,
	string InternalTitle,
	IReadOnlyList<PublicationTargetRequest> Targets,
	bool PublishNow,
	ProductSnapshot? ProductSnapshot = null);

/// <summary>Первая попытка публикации цели (создатель target или claim pending-attempt).</summary>
public sealed record PublishAttemptInfo(Guid TargetId, int Number, PublishOutcome Outcome, string CorrelationId, string? ProviderContainerId);

/// <summary>
/// Outcome of creating a publication; PublicationId is null on failure, and TargetIds holds one id
/// per created target.
/// </summary>
public sealed record ScheduleResult(bool Success, Guid? PublicationId, IReadOnlyList<Guid> TargetIds, string? Message = null)
{
	/// <summary>
	/// Failure always carries an empty TargetIds array rather than null, so callers can enumerate
	/// it without checking Success first.
	/// </summary>
	public static ScheduleResult Fail(string message) => new(false, null, Array.Empty<Guid>(), message);
}

/// <summary>Вердикт сверки «и позже».</summary>
public sealed record ReconcileResult(bool Resolved, PublicationTargetState State, string? RemoteId, string? RemoteUrl, bool NeedsHumanCheck);
