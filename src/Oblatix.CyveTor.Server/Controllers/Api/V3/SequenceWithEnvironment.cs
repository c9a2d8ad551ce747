namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// A device the screenshots resource lists: whether it is the current user's and the sequence number of its latest
/// uploaded screenshot (null: none yet).
/// </summary>
public record SequenceWithEnvironment(bool IsOwned, string EnvironmentId, long? Sequence);
