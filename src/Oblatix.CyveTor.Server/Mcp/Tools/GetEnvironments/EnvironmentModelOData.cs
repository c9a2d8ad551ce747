/*
 * Builds an OData model once, in the static constructor, with an Environments entity set whose
 * entity has an optional Owner navigation to a user entity. It exposes an extension that filters
 * environment sequences against that set.
 */
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mcp.Tools;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetEnvironments;

/// <summary>
/// The EDM model that environment filters are checked against: environments with their owners.
/// </summary>
public static class EnvironmentModelOData
{
    public static readonly IEdmModel EdmModel;
    public static readonly IEdmEntitySet EntitySet;

    static EnvironmentModelOData()
    {
        var odata = new ODataConventionModelBuilder().EnableLowerCamelCase();
        odata.EnumType<UserStatusModel>();
        odata.EntityType<UserModel>().HasKey(x => x.Id);
        var environment = odata.EntitySet<EnvironmentModel>("Environments").EntityType;
        environment.HasKey(x => x.Id);
        // Because the owner is optional, a filter can test owner fields while environments without
        // an owner still fit the model.
        environment.HasOptional(x => x.Owner);

        EdmModel = odata.GetEdmModel();
        EntitySet = EdmModel.EntityContainer.FindEntitySet("Environments").MustNotBeNull();
    }

    public static IEnumerable<EnvironmentModel> ApplyODataFilter(this IEnumerable<EnvironmentModel> environments, string? filter) =>
        environments.ApplyODataFilter(filter, EdmModel, EntitySet);
}
