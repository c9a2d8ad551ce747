/*
 * Defines records for server diagnostics reports, including a per-user summary whose auth methods
 * carry directory account status.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Diagnostics;

public record ServerDiagnosticsReportLogEntry(ServerDiagnosticsReport Report);

public record ServerDiagnosticsReportUser(int UserId, string UserType, string Username, string Name, int? ActiveStatus, DateTime UpdatedUtcTime, ServerDiagnosticsReportAuthMethod[]? AuthMethods)
{
	public static ServerDiagnosticsReportUser Create(ServerUser user, IReadOnlyDictionary<(string, string), DirectoryAccountState> statesByIdentity)
	{
		// A user with null AuthMethods gets a null array here, not an empty one.
		return new ServerDiagnosticsReportUser(
			user.UserId,
			user.UserType,
			user.Username,
			user.Name,
			user.ActiveStatus,
			user.UpdatedUtcTime,
			user.AuthMethods?.Select(a =>
			{
				// The key is the pair (MethodType, ExternalKey); with no matching state, the
				// status and reason stay null.
				var diagnostics = statesByIdentity.GetValueOrDefault((a.MethodType, a.ExternalKey));
				return new ServerDiagnosticsReportAuthMethod(
					a.MethodType,
					a.Username,
					diagnostics?.AccountStatus,
					diagnostics?.AccountStatusReason);
			}).ToArray());
	}
}
