namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.Connection;

/// <summary>
/// The outcome of testing an AI connection.
/// </summary>
/// <param name="Error">The problem category (see the constants), if the test
/// failed; otherwise <c>null</c>.</param>
/// <param name="ErrorText">An optional detail of the failure; otherwise <c>null</c>.</param>
public record TestAiConnectionResponse(string? Error, string? ErrorText)
{
	/// <summary>Authentication against the service was rejected.</summary>
	public const string Unauthorized = "unauthorized";

	/// <summary>The endpoint or the model was not found.</summary>
	public const string NotFound = "notFound";

	/// <summary>The service could not be reached.</summary>
	public const string Unreachable = "unreachable";

	/// <summary>Any other failure.</summary>
	public const string Failed = "failed";
}
