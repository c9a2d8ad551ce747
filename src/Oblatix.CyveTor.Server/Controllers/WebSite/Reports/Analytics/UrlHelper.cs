namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>
/// Makes absolute URLs on the address the current request came to (scheme, host and path base).
/// </summary>
public class UrlHelper(IHttpContextAccessor httpContextAccessor)
{
    public string GetAbsoluteUrl(string path)
    {
        var request = httpContextAccessor.HttpContext?.Request ?? throw new InvalidOperationException("There is no current request.");
        return $"{request.Scheme}://{request.Host}{request.PathBase}/{path.TrimStart('/')}";
    }
}
