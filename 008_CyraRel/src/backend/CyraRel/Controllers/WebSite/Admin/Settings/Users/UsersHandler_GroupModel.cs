/*
 * Group entry for the users admin area: a numeric id and a title.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Users;

public class UsersHandler_GroupModel
{
    public int GroupId { get; set; }
    public string Title { get; set; }
}
