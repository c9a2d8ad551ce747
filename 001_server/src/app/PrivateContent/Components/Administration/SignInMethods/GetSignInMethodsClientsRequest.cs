/*
 * Tells administrators how many client environments exist and how many are too old for
 * multi-method sign-in, along with the first client version that supports it. After checking the
 * app-management right, the handler loads every timeline environment, leaves out the one whose id
 * matches the server's own environment id, and counts the rest.
 */
using Oblatix.CyveTor.Server.ClientEnvironmentHandling;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods;

[UiRequest(UiRequestAccess.Administration)]
public record GetSignInMethodsClientsRequest : IRequest<GetSignInMethodsClientsResponse>;

public record GetSignInMethodsClientsResponse(
	int TotalClientCount,
	int OldClientCount,
	string RequiredClientVersion);

public class GetSignInMethodsClientsRequestHandler(
	TimelineEnvironmentDatabase timelineEnvironmentDatabase,
	GlobalAppSettings appSettings,
	IAuthorizationTokenAccessor authorizationTokenAccessor)
	: IRequestHandler<GetSignInMethodsClientsRequest, GetSignInMethodsClientsResponse>
{
	public async Task<GetSignInMethodsClientsResponse> Handle(GetSignInMethodsClientsRequest request,
		CancellationToken cancellationToken)
	{
		authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageApp);

		var serverEnvironmentId = appSettings.GetSnapshot().GetEnvironmentEnvironmentId();

		var clients = (await timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
			.Where(e => e.Environment.EnvironmentId != serverEnvironmentId)
			.ToArray();
		// The old count is always at most the total, since both come from the same filtered array.
		return new GetSignInMethodsClientsResponse(clients.Length,
			clients.Count(IsTooOld),
			CyveTorClientRules.FirstVersionWithMultiMethodSupport.ToString());
	}

	private static bool IsTooOld(TimelineEnvironment client)
	{
		return CyveTorClientRules.IsCyveTorClientWithoutMultiMethodSupport(client.Environment);
	}
}
