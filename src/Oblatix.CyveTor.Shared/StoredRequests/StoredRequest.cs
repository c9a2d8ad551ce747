using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.StoredRequests;

/// <summary>
/// A mediator request kept in the database until its handler has run: the request's type and its JSON.
/// </summary>
public record StoredRequest(string Id, string RequestType, string Request, DateTime CreatedUtcTime)
{
    public static StoredRequest Create(object request) =>
        new(Guid.NewGuid().ToString("N"), request.GetType().AssemblyQualifiedName!, JsonConvert.SerializeObject(request), DateTime.UtcNow);

    public object Deserialize() =>
        JsonConvert.DeserializeObject(Request, Type.GetType(RequestType, throwOnError: true)!)
        ?? throw new InvalidOperationException($"Stored request {Id} has no content.");
}
