namespace Oblatix.CyveTor.Server.Setup;

public class StorageConfigurationStartupService
{
    /// <summary>
    /// The database provider (<see cref="DatabaseProviderNames"/>) used where the settings name none.
    /// </summary>
    public static string DefaultProviderName { get; set; }
}
