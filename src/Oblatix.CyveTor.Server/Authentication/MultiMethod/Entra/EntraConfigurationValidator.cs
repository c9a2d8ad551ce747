using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

/// <summary>
/// Checks the Entra application values an administrator enters and gives the tenant ID they name.
/// </summary>
public static class EntraConfigurationValidator
{
    public static Guid Validate(string? tenantId, string? clientId, string? clientSecret)
    {
        var parsedTenantId = EntraConfiguration.ParseTenantId(tenantId)
            ?? throw new ArgumentValidationException("The tenant ID must be the directory (tenant) ID of the Entra tenant.");

        if (string.IsNullOrWhiteSpace(clientId))
        {
            throw new ArgumentValidationException("The application (client) ID is required.");
        }

        if (string.IsNullOrEmpty(clientSecret))
        {
            throw new ArgumentValidationException("The client secret is required.");
        }

        return parsedTenantId;
    }
}
