namespace Oblatix.CyveTor.Server.Notifications;

/// <summary>
/// Thrown when a cancellation token is requested for a key whose long-running task is still registered.
/// </summary>
public class CancellationTokenAlreadExistsException(string message) : Exception(message);
