namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

/// <summary>
/// The server part of the trackers' settings and deployment file: the server's address, the account trackers sign
/// in with where the deployment fixes one, and whether screenshots are blurred.
/// </summary>
public class ClientSettingsServerDto
{
    public string? Url { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? AccessToken { get; set; }
    public bool? BlurScreenshots { get; set; }
}
