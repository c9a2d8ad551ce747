/*
 * Maps API client types between the UI model enum and the authentication enum, in both directions,
 * with an explicit switch that covers only Web and Native.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Developer.ApiClients;

public static class ApiClientTypeModelExtensions
{
    /// <summary>
    /// Any other model value, such as an undefined number cast to the enum, raises
    /// ArgumentValidationException.
    /// </summary>
    public static ApiClientType ToApiClientType(this ApiClientTypeModel type)
    {
        return type switch
        {
            ApiClientTypeModel.Web => ApiClientType.Web,
            ApiClientTypeModel.Native => ApiClientType.Native,
            _ => throw new ArgumentValidationException($"'{type}' is not an API client type.")
        };
    }

    /// <summary>
    /// Unmapped domain values raise ArgumentOutOfRangeException instead.
    /// </summary>
    public static ApiClientTypeModel ToModel(this ApiClientType type)
    {
        return type switch
        {
            ApiClientType.Web => ApiClientTypeModel.Web,
            ApiClientType.Native => ApiClientTypeModel.Native,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }
}
