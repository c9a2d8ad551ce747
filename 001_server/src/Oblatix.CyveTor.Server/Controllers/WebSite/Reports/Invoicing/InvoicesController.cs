/*
 * Stores and serves the invoice logo image, and both actions require the invoicing permission on
 * the caller's token. Uploads are buffered in memory and saved as a file name plus bytes. Reads
 * take the logo from the settings snapshot and derive the content type from the file name.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Invoicing;

[Route("ui-api/invoices"), Authorize]
public class InvoicesController : Controller
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IMultitenancySettings _multitenancySettings;

    public InvoicesController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IMultitenancySettings multitenancySettings)
    {
        _globalAppSettings = globalAppSettings;
        _multitenancySettings = multitenancySettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [HttpPost, Route("saveLogo")]
    public async Task<IActionResult> PostLogo(IFormFile file)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Invoicing);

        // An empty upload saves nothing but still returns 200.
        if (file.Length > 0)
        {
            using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            var fileInBytes = stream.ToArray();

            // With multitenancy enabled the default updater is used; otherwise the logo is written
            // through the global-scope updater.
            using var updater=
                _multitenancySettings.Enabled ? 
                    await _globalAppSettings.GetUpdaterAsync() :
                    await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
            updater.SetInvoicingLogo(new InvoiceLogo(file.FileName, fileInBytes));
                
            await updater.CommitAsync();
        }

        return Ok();
    }

    [HttpGet, Route("getLogo")]
    public IActionResult GetLogo()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Invoicing);

        var globalSettings = _globalAppSettings.GetSnapshot();
        var logo = globalSettings.GetInvoicingLogo();

        if (logo == null)
        {
            // When no logo is stored, the response is an empty 200 rather than 404.
            return Ok();
        }

        // The extension without its dot becomes the subtype: 'logo.png' gives 'image/png', and a
        // name without an extension gives 'image/'.
        var ext = Path.GetExtension(logo.Filename);
        if (!String.IsNullOrEmpty(ext))
        {
            ext = ext.Remove(0, 1);
        }

        return File(logo.FileContents, "image/" + ext);
    }
}
