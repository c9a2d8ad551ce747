using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage.Events;

/// <summary>
/// Deletes screenshots of a user's device store: those with the sequence numbers, and all up to
/// <see cref="ToSequence"/> where given.
/// </summary>
public record DeleteScreenshotsRequest(int UserId, string StorageId, long[]? Sequences, long? ToSequence, ScreenshotDeleteReason Reason) : IRequest<Unit>;
