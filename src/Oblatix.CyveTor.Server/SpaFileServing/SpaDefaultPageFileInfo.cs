using Microsoft.Extensions.FileProviders;

namespace Oblatix.CyveTor.Server.SpaFileServing;

/// <summary>
/// A page of the SPA root as rewritten for one request: its content in memory, its other properties from the file.
/// </summary>
public class SpaDefaultPageFileInfo(IFileInfo file, byte[] content) : IFileInfo
{
    public bool Exists => true;

    public long Length => content.Length;

    public string? PhysicalPath => null;

    public string Name => file.Name;

    public DateTimeOffset LastModified => file.LastModified;

    public bool IsDirectory => false;

    public Stream CreateReadStream() => new MemoryStream(content, writable: false);
}
