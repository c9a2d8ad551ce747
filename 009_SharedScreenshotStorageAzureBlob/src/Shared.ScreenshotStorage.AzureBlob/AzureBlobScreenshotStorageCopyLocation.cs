/*
 * Holds a screenshot copy location in blob storage as a container name plus a blob name prefix,
 * and turns it into a JSON string and back with the shared serializer settings, so a location can
 * travel as plain text.
 */
using Oblatix.CyveTor.Shared.Json;
using Newtonsoft.Json;

namespace Shared.ScreenshotStorage.AzureBlob;

public class AzureBlobScreenshotStorageCopyLocation
{
    public string ContainerName { get; }
    public string Prefix { get; }

    /// <summary>
    /// The properties have no setters, so Newtonsoft fills them on Parse by matching JSON fields to
    /// these constructor parameters by name.
    /// </summary>
    public AzureBlobScreenshotStorageCopyLocation(string containerName, string prefix)
    {
        ContainerName = containerName;
        Prefix = prefix;
    }

    public static AzureBlobScreenshotStorageCopyLocation Parse(string value)
    {
        return JsonConvert.DeserializeObject<AzureBlobScreenshotStorageCopyLocation>(value, JsonSettings.Default);
    }

    public static string Format(AzureBlobScreenshotStorageCopyLocation azureBlobScreenshotStorageCopyLocation)
    {
        return JsonConvert.SerializeObject(azureBlobScreenshotStorageCopyLocation, JsonSettings.Default);
    }
}
