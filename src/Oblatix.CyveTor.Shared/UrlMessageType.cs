/*
 * Three kinds of message: information, success and error.
 */
namespace Oblatix.CyveTor.Shared;

public enum UrlMessageType
{
    Info,
    Success,
    Error
}
