/*
 * Carries the team edit form: name, all usernames, formatted members and, in multi-method mode,
 * selected users.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Teams
{
    public class SaveTeamGetModel
    {
        public string? Name { get; set; }

        public string[] AllUsers { get; set; } = null!;

        public string[] Users { get; set; } = null!;

        public SelectedUserModel[]? SelectedUsers { get; set; }
    }

}
