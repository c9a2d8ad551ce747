namespace Oblatix.CyveTor.Shared.Screenshots;

public class ScreenshotStorageConfigurationService
{
    /// <summary>
    /// The screenshot storage provider used where the settings name none.
    /// </summary>
    public static string DefaultProviderName { get; set; }
}
