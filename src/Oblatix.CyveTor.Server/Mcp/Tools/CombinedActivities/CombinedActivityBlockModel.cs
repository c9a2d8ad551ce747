using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

namespace Oblatix.CyveTor.Server.Mcp.Tools.CombinedActivities;

/// <summary>
/// A block of combined activities as the combined activity tools filter and return it: its local times, its
/// activities and the screenshots taken in it.
/// </summary>
public record CombinedActivityBlockModel(string StartTime, string EndTime, ActivityModel[] Activities, ScreenshotModel[] Screenshots)
{
    private static readonly IEdmType EdmType = CreateEdmType();

    /// <summary>
    /// The test of blocks that the OData <c>$filter</c> expression makes; null where there is no filter.
    /// </summary>
    public static Func<CombinedActivityBlockModel, bool>? CompileFilter(string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return null;
        }

        var matches = ODataFilter.Compile(filter, EdmType);
        return block => matches(block);
    }

    private static IEdmType CreateEdmType()
    {
        var odata = new ODataConventionModelBuilder().EnableLowerCamelCase();
        odata.ComplexType<CombinedActivityBlockModel>();
        return odata.GetEdmModel().FindDeclaredType(typeof(CombinedActivityBlockModel).FullName!).MustNotBeNull();
    }
}
