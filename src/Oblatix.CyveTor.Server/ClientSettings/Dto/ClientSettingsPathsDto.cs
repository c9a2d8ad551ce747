namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

/// <summary>
/// The folders trackers keep their data in, where the deployment sets them.
/// </summary>
public class ClientSettingsPathsDto
{
    public string? DataDir { get; set; }
}
