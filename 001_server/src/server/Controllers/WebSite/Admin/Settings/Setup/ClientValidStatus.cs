/*
 * Lists client validation outcomes, separating invalid clients from inactive users.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

public enum ClientValidStatus
{
    Success,
    Invalid,
    UserNotActive
}
