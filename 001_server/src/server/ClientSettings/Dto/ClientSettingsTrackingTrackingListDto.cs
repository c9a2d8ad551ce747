/*
 * Paired whitelist and blacklist arrays for processes, documents, websites and window titles.
 * These arrays may be null because nullable annotations are disabled.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

#nullable disable

public class ClientSettingsTrackingTrackingListDto
{
	public string[] ProcessWhitelist { get; set; }
	public string[] ProcessBlacklist { get; set; }
	public string[] DocumentWhitelist { get; set; }
	public string[] DocumentBlacklist { get; set; }
	public string[] WebsiteWhitelist { get; set; }
	public string[] WebsiteBlacklist { get; set; }
	public string[] TitleWhitelist { get; set; }
	public string[] TitleBlacklist { get; set; }
}
