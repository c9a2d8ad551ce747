/*
 * Middleware that runs the rest of the pipeline first. If the response is a 403 that has not yet
 * started and the user is archived, it throws an OperationValidationException carrying the
 * UserArchived error code instead of leaving a plain denial.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Users;

public class SetUserArchivedErrorMiddleware
{
    private readonly RequestDelegate _next;

    public SetUserArchivedErrorMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context, IUserAccessor userAccessor)
    {
        await _next(context);

        var response = context.Response;
        if (response is { HasStarted: false, StatusCode: 403 })
        {
            if (userAccessor is { HasValue: true, User: { ActiveStatus: UserActiveStatus.Archived } })
            {
                throw new OperationValidationException("User is archived", UserErrorCodes.UserArchived);
            }
        }
    }
}
