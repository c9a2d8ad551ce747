/*
 * Classifies HTTP requests for throttling as Api, Js or Other.
 */
namespace Oblatix.CyveTor.Server.RequestThrottling;

public enum HttpRequestType
{
    Api,
    Js,
    Other
}
