using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mcp.Tools;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetAutoTags;

/// <summary>
/// The EDM type that auto tag filters are checked against: the auto tag's fields without its rules.
/// </summary>
public static class AutoTagModelOData
{
    private static readonly IEdmType EdmType = CreateEdmType();

    public static IEnumerable<AutoTagModel> ApplyODataFilter(this IEnumerable<AutoTagModel> autoTags, string? filter) =>
        autoTags.ApplyODataFilter(filter, EdmType);

    private static IEdmType CreateEdmType()
    {
        var odata = new ODataConventionModelBuilder().EnableLowerCamelCase();
        var autoTag = odata.ComplexType<AutoTagModel>();
        autoTag.Ignore(x => x.Rules);
        autoTag.Ignore(x => x.CreatedUtc);
        return odata.GetEdmModel().FindDeclaredType(typeof(AutoTagModel).FullName!).MustNotBeNull();
    }
}
