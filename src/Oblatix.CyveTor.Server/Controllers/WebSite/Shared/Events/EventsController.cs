/*
 * Keeps the response open and streams each event read for the signed-in user's id as a server-sent
 * event. When the request is cancelled, for example because the client disconnects, the stream
 * ends without an error.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Services;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Events;

/// <summary>
/// The signed-in user's server events (server-sent events), such as saved notifications, named by their type.
/// </summary>
[Authorize]
[Route("ui-api/events")]
public class EventsController(SseSender sseSender, IUserAccessor userAccessor) : Controller
{
    [HttpGet]
    [Route("")]
    public async Task Get(CancellationToken cancellationToken)
    {
        Response.ContentType = "text/event-stream";
        // Flushing the headers at once lets the client see the stream open before the first event
        // arrives.
        await Response.Body.FlushAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await foreach (var serverEvent in sseSender.ReadAsync(userAccessor.User.UserId, cancellationToken).ConfigureAwait(false))
            {
                // Each event is written as its type name and one JSON data line, closed by a blank
                // line. The flush that follows sends it at once instead of leaving it buffered.
                await Response.WriteAsync($"event: {serverEvent.GetType().Name}\ndata: {JsonConvert.SerializeObject(serverEvent)}\n\n", cancellationToken).ConfigureAwait(false);
                await Response.Body.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }
}
