/*
 * Describes users for OData filtering. UserModel flattens a ServerUser into seven values;
 * UserModelOData builds, once in its static constructor, an EDM model over that record, and
 * ApplyODataFilter runs a filter string against a sequence of users with that cached model.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetUsers;

public record UserModel(
    string Id,
    string Username,
    string Name,
    string DisplayName,
    string Email,
    UserStatusModel Status,
    int? PrimaryTeamId
)
{
    public static UserModel Create(ServerUser user)
    {
        return new UserModel(
            user.GetMcpUserId(),
            user.GetSingleMethodUsername(),
            user.Name,
            user.DisplayName,
            user.Email,
            user.ActiveStatus.ToUserStatusModel(),
            user.PrimaryTeamId
        );
    }
}

class UserModelOData
{
    public static readonly IEdmModel EdmModel;
    public static readonly IEdmEntitySet EntitySet;

    static UserModelOData()
    {
        // Lower camel case makes OData names such as displayName match the field names used by
        // UsersTable.
        var odata = new ODataConventionModelBuilder().EnableLowerCamelCase();

        // Registering the enum lets filters compare status against its member names.
        odata.EnumType<UserStatusModel>();

        var users = odata.EntitySet<UserModel>("Users");
        var user = users.EntityType;

        user.HasKey(x => x.Id);
        user.Property(x => x.Username);
        user.Property(x => x.Name);
        user.Property(x => x.DisplayName);
        user.Property(x => x.Email);
        user.EnumProperty(x => x.Status);
        user.Property(x => x.PrimaryTeamId);

        EdmModel = odata.GetEdmModel();
        // The name looked up must match the one given to EntitySet above.
        EntitySet = EdmModel.EntityContainer.FindEntitySet("Users").MustNotBeNull();
    }
}

public static class UserModelODataExtensions
{
    public static IEnumerable<UserModel> ApplyODataFilter(this IEnumerable<UserModel> users, string filter)
    {
        return users.ApplyODataFilter(filter, UserModelOData.EdmModel, UserModelOData.EntitySet);
    }
}
