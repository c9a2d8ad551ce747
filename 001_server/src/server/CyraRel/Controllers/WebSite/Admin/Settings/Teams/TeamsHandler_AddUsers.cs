/*
 * Reports an add-users result: missing usernames, inserted count and group id.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Teams;

public class TeamsHandler_AddUsers
{
    public string[]? MissingUsers { get; set; }

    public int NoOfInsertedUsers { get; set; }

    public int GroupId { get; set; }
}
