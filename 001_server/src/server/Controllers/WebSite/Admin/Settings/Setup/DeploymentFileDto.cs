/*
 * Shape of the deployment settings file: an override marker plus optional server and path
 * sections.
 */
using Oblatix.CyveTor.Server.ClientSettings.Dto;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

public class DeploymentFileDto
{
    public string? _override { get; set; }
    public ClientSettingsServerDto? Server { get; set; }
    public ClientSettingsPathsDto? Paths { get; set; }
}
