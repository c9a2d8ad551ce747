/*
 * Exposes mediator request handlers over HTTP. The request name from the route is looked up in the
 * RequestTypeCache of the request's services, and the body is read into that type with camel-case
 * Newtonsoft settings. The handler for the request and response types is resolved from the same
 * services and invoked by reflection, and its task's result is written back as JSON with the same
 * settings.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.Ipc;

public static class RemoteRequestEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Names are camel-cased and nulls are left out of the answer. When reading, date-like strings
    /// stay strings.
    /// </summary>
    private static readonly JsonSerializerSettings SerializerSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore,
        DateParseHandling = DateParseHandling.None
    };

    /// <summary>
    /// Maps <c>POST {prefix}/{requestName}</c>: the JSON body is the request, its handler answers in the request's
    /// scope, and the answer is written as JSON.
    /// </summary>
    public static RouteHandlerBuilder MapRemoteRequests(this IEndpointRouteBuilder endpoints, string prefix) =>
        endpoints.MapPost(prefix + "/{requestName}", HandleAsync);

    private static async Task<IResult> HandleAsync(HttpContext context, string requestName)
    {
        var requestType = context.RequestServices.GetRequiredService<RequestTypeCache>().GetType(requestName);
        if (requestType == null)
        {
            return Results.NotFound($"Request '{requestName}' not found");
        }

        using var reader = new StreamReader(context.Request.Body);
        var body = await reader.ReadToEndAsync(context.RequestAborted).ConfigureAwait(false);
        // An empty or blank body is read as {}, so a request without fields still gets an instance
        // instead of null.
        var request = JsonConvert.DeserializeObject(string.IsNullOrWhiteSpace(body) ? "{}" : body, requestType, SerializerSettings);
        // The type came from the cache, which holds only types that have a response type, so the
        // response type is present here.
        var handlerType = typeof(IRequestHandler<,>).MakeGenericType(requestType, RequestTypeCache.GetResponseType(requestType)!);
        var handler = context.RequestServices.GetRequiredService(handlerType);

        Task task;
        try
        {
            // A handler that throws before returning its task arrives wrapped in
            // TargetInvocationException. The inner exception is rethrown with its own stack, just
            // as an exception from the awaited task would surface.
            task = (Task)handlerType.GetMethod(nameof(IRequestHandler<IRequest<Unit>, Unit>.Handle))!.Invoke(handler, [request, context.RequestAborted])!;
        }
        catch (TargetInvocationException exception) when (exception.InnerException != null)
        {
            ExceptionDispatchInfo.Throw(exception.InnerException);
            throw;
        }

        await task.ConfigureAwait(false);
        // The response type is known only at run time, so the task's Result is read through
        // reflection after the await.
        var response = task.GetType().GetProperty(nameof(Task<object>.Result))!.GetValue(task);
        return Results.Text(JsonConvert.SerializeObject(response, SerializerSettings), "application/json");
    }
}
