using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace Oblatix.CyveTor.Server.SpaFileServing;

/// <summary>
/// The SPA root's files, where the HTML pages come with their <c>&lt;base href&gt;</c> set to the current request's
/// path base, so the web client works under a virtual directory or a reverse-proxy prefix.
/// </summary>
public partial class SpaDefaultPageFileProvider(string rootPath, IHttpContextAccessor httpContextAccessor) : IFileProvider
{
    private readonly PhysicalFileProvider _files = new(rootPath);

    public IFileInfo GetFileInfo(string subpath)
    {
        var file = _files.GetFileInfo(subpath);
        if (!file.Exists || file.IsDirectory || !file.Name.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            return file;

        var pathBase = httpContextAccessor.HttpContext?.Request.PathBase.Value ?? string.Empty;
        using var reader = new StreamReader(file.CreateReadStream());
        var page = BaseHref().Replace(reader.ReadToEnd(), $"${{start}}{pathBase.Replace("$", "$$")}/${{end}}", 1);
        return new SpaDefaultPageFileInfo(file, Encoding.UTF8.GetBytes(page));
    }

    public IDirectoryContents GetDirectoryContents(string subpath) => _files.GetDirectoryContents(subpath);

    public IChangeToken Watch(string filter) => _files.Watch(filter);

    [GeneratedRegex("""(?<start><base\s+href=["'])[^"']*(?<end>["'])""", RegexOptions.IgnoreCase)]
    private static partial Regex BaseHref();
}
