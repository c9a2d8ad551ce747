using Google.Apis.Http;

namespace CyveTor.Server.Plugins.GoogleCalendar.DataAccess;

/// <summary>
/// Makes the Google API clients send through the server's HTTP message handlers (<see cref="IHttpMessageHandlerFactory"/>),
/// like its other outbound calls.
/// </summary>
public class GoogleHttpClientFactory(IHttpMessageHandlerFactory handlerFactory) : HttpClientFactory
{
    protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args) => handlerFactory.CreateHandler();
}
