/*
 * Holds a selectable user entry for team editing, with UserType fixed at 1.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Teams;

public class User
{
    public string Key { get; private set; }
    public string Name { get; private set; }
    public int UserId { get; private set; }
    public int UserType { get; private set; }
    public bool IsSelected { get; private set; }

    public User(
        int userId,
        string name,
        bool isSelected)
    {
        UserId = userId;
        Name = name;
        IsSelected = isSelected;
        UserType = 1;

        // Key joins id and type, e.g. user 42 gives "42;1".
        Key = $"{UserId};{UserType}";
    }
}
