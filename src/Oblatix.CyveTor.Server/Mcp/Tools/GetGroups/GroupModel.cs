using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetGroups;

/// <summary>
/// A group (application, document, web site …) or tag combination of a timeline, as the get groups tool shows and
/// filters it.
/// </summary>
public record GroupModel(string Key, string SummaryType, string Name, ActivityTimelineModel Timeline)
{
    private static readonly IEdmType EdmType = CreateEdmType();

    public static IEnumerable<GroupModel> ApplyODataFilter(IEnumerable<GroupModel> groups, string? filter) =>
        groups.ApplyODataFilter(filter, EdmType);

    private static IEdmType CreateEdmType()
    {
        var odata = new ODataConventionModelBuilder().EnableLowerCamelCase();
        odata.ComplexType<GroupModel>();
        return odata.GetEdmModel().FindDeclaredType(typeof(GroupModel).FullName!).MustNotBeNull();
    }
}
