/*
 * Serves the admin license settings. It reads the stored license for display, checks a name and
 * key pair, and saves the chosen license. Each action first tests the caller's configure
 * permission: Get and Check return an empty result without it, while Post asserts it. Check only
 * asks the license data provider, so nothing is stored until the client posts the chosen license
 * to the writer.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Shared.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly LicenseDataProvider _licenseDataProvider;
    private readonly LicenseReader _licenseReader;
    private readonly LicenseWriter _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public LicenseController
    (
        IServiceProvider serviceProvider,
        IAuthorizationTokenAccessor authorizationTokenAccessor
    )
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataProvider>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {
        // A caller without configure rights, or with no stored license, gets null rather than an
        // error.
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.Configure))
            return null;

        var licenseDetails = _licenseReader.ReadLicenseDetails();
        if (licenseDetails is null) return null;

        // A trial reports only its type and quantity, so name, key, hash and upgrade date stay
        // null.
        if (licenseDetails.License.Type == LicenseType.Trial)
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = licenseDetails.Info.Quantity
            };

        // The upgrade expiry date becomes a DateTime at midnight of that day, and stays null when
        // the license has none.
        var licenseViewModel = new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = licenseDetails.License.LicenseName,
            LicenseKey = licenseDetails.License.LicenseKey,
            FreeUpgradeExpirationDate = licenseDetails.Info.ProductKeyExpires?.ToDateTime(TimeOnly.MinValue),
            Quantity = licenseDetails.Info.Quantity,
            LicenseKeyHash = licenseDetails.Info.LicenseKeyHash
        };

        return licenseViewModel;
    }

    [Authorize]
    [HttpGet]
    [Route("check")]
    public LicenseCheckResult Check(string licenseName, string licenseKey)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.Configure))
            return LicenseCheckResult.Null;

        try
        {
            // Trimming stops spaces around pasted values from failing the check, and a null
            // argument stays null through the ?. operator.
            var result = _licenseDataProvider.Get(licenseName?.Trim(), licenseKey?.Trim());
            // No data means an invalid key, and an expired key wins over any other data; otherwise
            // the result has no error and carries the upgrade date and quantity.
            return result == null ?
                LicenseCheckResult.InvalidLicenseKey :
                result.Expired ?
                    LicenseCheckResult.Expired :
                    new LicenseCheckResult(null, result.ProductKeyExpires?.ToDateTime(TimeOnly.MinValue), result.Quantity);
        }
        catch (SHA1EncryptionNotSupportedException)
        {
            return LicenseCheckResult.SHA1NotSupported;
        }
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Configure);

        // Only the two known type strings produce a license; any other value makes the request
        // return without saving anything.
        var license = viewModel.LicenseType switch
        {
            "license" => StoredLicense.RegisteredForTest(viewModel.LicenseName!, viewModel.LicenseKey!),
            "trial" => StoredLicense.Trial,
            _ => null
        };

        if (license is null)
            return;
        
        await _licenseWriter.SaveLicenseAsync(license, cancellationToken).ConfigureAwait(false);
    }
}
