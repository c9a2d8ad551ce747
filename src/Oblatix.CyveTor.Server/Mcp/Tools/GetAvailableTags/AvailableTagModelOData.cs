/*
 * Builds the OData model and entity set used to filter available tags once, in the static
 * constructor.
 */
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mcp.Tools;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetAvailableTags;

/// <summary>
/// The EDM model that available tag filters are checked against.
/// </summary>
public static class AvailableTagModelOData
{
    public static readonly IEdmModel EdmModel;
    public static readonly IEdmEntitySet EntitySet;

    static AvailableTagModelOData()
    {
        var odata = new ODataConventionModelBuilder().EnableLowerCamelCase();
        // An entity set needs a key, and DisplayName serves as it. Lower camel case makes filters
        // use names such as displayName.
        odata.EntitySet<AvailableTagModel>("AvailableTags").EntityType.HasKey(x => x.DisplayName);

        EdmModel = odata.GetEdmModel();
        EntitySet = EdmModel.EntityContainer.FindEntitySet("AvailableTags").MustNotBeNull();
    }

    public static IEnumerable<AvailableTagModel> ApplyODataFilter(this IEnumerable<AvailableTagModel> tags, string? filter) =>
        tags.ApplyODataFilter(filter, EdmModel, EntitySet);
}
