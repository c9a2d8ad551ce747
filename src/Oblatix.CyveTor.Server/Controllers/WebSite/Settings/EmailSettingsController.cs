/*
 * Each action first asserts the EmailReports_SetMailingSettings right. Saving and sending both
 * turn the posted fields into an EmailSettings through CreateSettings, which starts from the
 * stored settings. Saving writes the result through a global-scope updater and commits it. The
 * test mail goes out with the same unsaved settings plus the posted recipients, so a form can be
 * tried before it is stored.
 */
using System.Net.Mail;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Mailing.TestMail;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Settings;

/// <summary>
/// The administrator's e-mail settings: reads the server's SMTP settings (<see cref="EmailModel"/>, the password masked),
/// saves them, and sends the test mail with the settings given to the recipients given. The masked password keeps the
/// stored one; without mailing no SMTP server is kept, without authentication no sign-in.
/// </summary>
[Authorize]
[Route("ui-api/emailSettings")]
public class EmailSettingsController(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings, TestMail testMail)
    : Controller
{
    /// <summary>
    /// The password that <see cref="EmailModel"/> shows instead of the stored one.
    /// </summary>
    private const string MaskedPassword = "xxxxxxxxx";

    [HttpGet]
    [Route("")]
    public EmailModel GetEmailSettings()
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EmailReports_SetMailingSettings);
        return new EmailModel(globalAppSettings.GetSnapshot());
    }

    [HttpPost]
    [Route("")]
    public async Task SaveEmailSettings(bool mailingEnabled, string fromMail, string fromMailAddress, int predefinedSmtpProviderId, int? port,
        string hostName, bool sslEnabled, bool authEnabled, string username, string password)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EmailReports_SetMailingSettings);
        var settings = CreateSettings(mailingEnabled, fromMail, fromMailAddress, predefinedSmtpProviderId, port, hostName, sslEnabled, authEnabled, username,
            password);
        // The updater is disposed when the method ends, and the new settings take effect only
        // through CommitAsync after SetEmailSettings.
        await using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync();
        updater.SetEmailSettings(settings);
        await updater.CommitAsync();
    }

    [HttpPost]
    [Route("sendTestMail")]
    public Task SendTestMail(bool mailingEnabled, string fromMail, string fromMailAddress, int predefinedSmtpProviderId, int? port, string hostName,
        bool sslEnabled, bool authEnabled, string username, string password, string[] recipients, CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EmailReports_SetMailingSettings);
        var settings = CreateSettings(mailingEnabled, fromMail, fromMailAddress, predefinedSmtpProviderId, port, hostName, sslEnabled, authEnabled, username,
            password);
        // The with expression adds the recipients to a copy of the record only; nothing is saved
        // here.
        return testMail.SendAsync(settings with { Recipients = recipients }, cancellationToken);
    }

    /// <summary>
    /// Starts from the stored settings, so any EmailSettings property not set below keeps its
    /// stored value.
    /// </summary>
    private EmailSettings CreateSettings(bool mailingEnabled, string fromMail, string fromMailAddress, int predefinedSmtpProviderId, int? port,
        string hostName, bool sslEnabled, bool authEnabled, string username, string password)
    {
        var stored = globalAppSettings.GetSnapshot().GetEmailSettings();
        // Authentication is tested before the mask. With it off, username and password become null
        // whatever was posted. With it on, a posted xxxxxxxxx keeps the stored password and any
        // other value replaces it. A blank fromMailAddress clears the sender; any other value is
        // parsed by MailAddress, with fromMail as display name, and an invalid address throws a
        // FormatException. The port is taken as posted even when mailing is off.
        return stored with
        {
            MailAddress = string.IsNullOrWhiteSpace(fromMailAddress) ? null : new MailAddress(fromMailAddress, fromMail),
            EmailHostName = mailingEnabled ? hostName : null,
            EmailPort = port,
            EmailSslEnabled = sslEnabled,
            EmailUsername = authEnabled ? username : null,
            EmailPassword = !authEnabled ? null : password == MaskedPassword ? stored.EmailPassword : password,
            SmtpProviderId = predefinedSmtpProviderId
        };
    }
}
