namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

/// <summary>
/// The licensing part of the trackers' client settings: the licence link, "unlinked" or "ServerUniqueId:ServiceToken".
/// </summary>
public class ClientSettingsLicensingDto
{
    public string? License { get; set; }
}
