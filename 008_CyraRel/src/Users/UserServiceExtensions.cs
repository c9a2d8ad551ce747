/*
 * Wraps the batch GetAllowedOperationsAsync for a single user.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public static class UserServiceExtensions
{
	public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(
		this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
	{
		var allowedUserOperations = await userService.GetAllowedOperationsAsync([user], currentUserId, cancellationToken)
			.ConfigureAwait(false);
		// Single throws unless the batch result has exactly one entry.
		return allowedUserOperations.Single().Value;
	}
}
