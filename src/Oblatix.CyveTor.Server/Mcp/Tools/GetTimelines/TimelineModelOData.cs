/*
 * The static constructor builds the EDM model and the Timelines entity set once. ApplyODataFilter
 * passes both to the shared filter extension, so filters are checked against TimelineModel and its
 * Environment and Owner navigations.
 */
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mcp.Tools;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTimelines;

/// <summary>
/// The EDM model that timeline filters are checked against: timelines with their environments and owners.
/// </summary>
public static class TimelineModelOData
{
    public static readonly IEdmModel EdmModel;
    public static readonly IEdmEntitySet EntitySet;

    static TimelineModelOData()
    {
        // Lower camel case means a filter names properties as, for example, lastActivityEndTime.
        var odata = new ODataConventionModelBuilder().EnableLowerCamelCase();
        odata.EnumType<UserStatusModel>();
        odata.EntityType<UserModel>().HasKey(x => x.Id);
        odata.EntityType<EnvironmentModel>().HasKey(x => x.Id);
        var timeline = odata.EntitySet<TimelineModel>("Timelines").EntityType;
        timeline.HasKey(x => x.Key);
        // Optional navigations let a filter reach environment and owner properties even though
        // either may be null.
        timeline.HasOptional(x => x.Environment);
        timeline.HasOptional(x => x.Owner);

        EdmModel = odata.GetEdmModel();
        EntitySet = EdmModel.EntityContainer.FindEntitySet("Timelines").MustNotBeNull();
    }

    /// <summary>
    /// A null filter is passed through as is to the shared extension.
    /// </summary>
    public static IEnumerable<TimelineModel> ApplyODataFilter(this IEnumerable<TimelineModel> timelines, string? filter) =>
        timelines.ApplyODataFilter(filter, EdmModel, EntitySet);
}
