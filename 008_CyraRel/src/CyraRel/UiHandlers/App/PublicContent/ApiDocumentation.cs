/*
 * Returns the API documentation content as one string from a numeric lookup.
 */
using Oblatix.Utility.Http;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PublicContent;

internal class ApiDocumentation
{
    public string GetContent()
    {
        return xeNp.avzvMnCuMNjJm(6769);
    }
}
