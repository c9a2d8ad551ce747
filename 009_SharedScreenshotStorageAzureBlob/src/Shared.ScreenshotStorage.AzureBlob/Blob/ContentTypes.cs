/*
 * Maps screenshot file extensions to the MIME types stored on uploaded blobs.
 */
using System;
using System.Collections.Generic;

namespace Shared.ScreenshotStorage.AzureBlob.Blob;

internal static class ContentTypes
{
    /// <summary>
    /// The lookup ignores case, so ".PNG" matches; keys include the leading dot that
    /// Path.GetExtension returns.
    /// </summary>
    private static readonly Dictionary<string, string> _map = new(StringComparer.OrdinalIgnoreCase)
    {
        { ".jpeg", "image/jpeg" },
        { ".jpg", "image/jpeg" },
        { ".png", "image/png" }
    };

    public static string? Get(string? fileExtension)
    {
        // Returns null for a null or unlisted extension, leaving the blob without a specific
        // content type.
        return fileExtension is null ? null : _map.GetValueOrDefault(fileExtension);
    }
}
