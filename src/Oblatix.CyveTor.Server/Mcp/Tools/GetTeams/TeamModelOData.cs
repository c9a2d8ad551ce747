/*
 * Builds an OData model once, in the static constructor, with a Teams entity set whose team entity
 * has Name, ExternalSourceName and a Members navigation to user entities. It exposes an extension
 * that filters teams against that set.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTeams;

/// <summary>
/// The EDM model that team filters are checked against: teams with their members' user fields.
/// </summary>
public static class TeamModelOData
{
    public static readonly IEdmModel EdmModel;
    public static readonly IEdmEntitySet EntitySet;

    static TeamModelOData()
    {
        var odata = new ODataConventionModelBuilder().EnableLowerCamelCase();
        odata.EnumType<UserStatusModel>();

        var user = odata.EntityType<UserModel>();
        user.HasKey(x => x.Id);

        var team = odata.EntitySet<TeamModel>("Teams").EntityType;
        team.HasKey(x => x.Id);
        team.Property(x => x.Name);
        team.Property(x => x.ExternalSourceName);
        // Because Members is a collection navigation, a filter can test member user fields through
        // OData lambda operators such as any.
        team.HasMany(x => x.Members);

        EdmModel = odata.GetEdmModel();
        EntitySet = EdmModel.EntityContainer.FindEntitySet("Teams").MustNotBeNull();
    }

    public static IEnumerable<TeamModel> ApplyODataFilter(this IEnumerable<TeamModel> teams, string? filter) =>
        teams.ApplyODataFilter(filter, EdmModel, EntitySet);
}
