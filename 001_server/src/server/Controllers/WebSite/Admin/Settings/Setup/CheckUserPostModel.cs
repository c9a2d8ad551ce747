/*
 * Request body for checking client credentials, optionally sending a new password.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup
{
    public record CheckUserPostModel(string ClientUsername, string ClientPassword, bool UpdateClientPassword);
}
