/*
 * Converts between local paths that use the operating system's separator and blob names that use
 * "/". Configure must run before any mapping, because the system separator lives in a static field
 * shared by all instances. Both directions go through one helper that strips the delimiter at the
 * ends and then swaps every remaining one. On Linux both separators are "/", so mapping only trims
 * the ends.
 */
using Azure.Storage.Blobs.Models;
using Oblatix.CyveTor.Shared.Helpers;

namespace Shared.ScreenshotStorage.AzureBlob.Blob.Container;

public class AzureBlobScreenshotDirectoryMapper
{
    public static readonly string VirtualPathSeparator = "/";
    private static string? _systemPathSeparator;

    /// <summary>
    /// Sets the shared static field, so calling it on any instance configures all of them.
    /// </summary>
    public void Configure()
    {
        _systemPathSeparator = Path.DirectorySeparatorChar.ToString();
    }

    public string GetLocalDirectory(BlobHierarchyItem directory)
    {
        return ReplacePathDelimiter(directory.Prefix, VirtualPathSeparator, _systemPathSeparator!);
    }

    public string GetLocalPath(BlobItem blob)
    {
        return ReplacePathDelimiter(blob.Name, VirtualPathSeparator, _systemPathSeparator!);
    }

    public string GetLocalPath(string blobName)
    {
        return ReplacePathDelimiter(blobName, VirtualPathSeparator, _systemPathSeparator!);
    }

    public string GetMappedVirtualDirectory(string localDirectory)
    {
        return GetMappedVirtualPath(localDirectory);
    }

    /// <summary>
    /// Example on Windows: "\2020\a.png" becomes "2020/a.png".
    /// </summary>
    public string GetMappedVirtualPath(string localPath)
    {
        return ReplacePathDelimiter(localPath, _systemPathSeparator!, VirtualPathSeparator);
    }

    /// <summary>
    /// Ends are stripped before replacement, so the result has no leading or trailing delimiter in
    /// the target form.
    /// </summary>
    private string ReplacePathDelimiter(string path, string currentDelimiter, string targetDelimiter)
    {
        return path.RemoveStart(currentDelimiter)
            .RemoveEnd(currentDelimiter)
            .Replace(currentDelimiter, targetDelimiter);
    }
}
