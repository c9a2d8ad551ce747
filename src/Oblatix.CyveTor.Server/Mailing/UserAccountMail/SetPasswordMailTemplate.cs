/*
 * Writes the body of the set-password mails. The SetPasswordType picks a text key and a button
 * key, each with an English default. Each key is looked up in the model's translation map, and the
 * default is used when the key is missing. The result is a styled link button followed by the
 * plain link. Every text and the URL are HTML-encoded before they go into the markup.
 */
using System.Net;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;

namespace Oblatix.CyveTor.Server.Mailing.UserAccountMail;

/// <summary>
/// The body of the activation, invitation and password reset mails: what the link is for and the link to set the
/// password.
/// </summary>
public class SetPasswordMailTemplate : IMailTemplate
{
    public string TemplateName => "SetPasswordMailMjml";

    public string RenderBody(IMailTemplateViewModel model)
    {
        // The cast throws if the model is not a UserAccountMailModel. MailGenerator chooses this
        // template only by the model's template name.
        var mail = (UserAccountMailModel)model;
        // Any type other than CreatePassword and Invitation falls to the last arm and gets the
        // password-reset texts.
        var (textKey, text, buttonKey, button) = mail.SetPasswordType switch
        {
            SetPasswordType.CreatePassword => ("emailMessage.activationMailText",
                "Your CyveTor Server account has been created. Set your password to activate it.",
                "emailMessage.activateAccount", "Activate account"),
            SetPasswordType.Invitation => ("emailMessage.invitationMailText",
                "You have been invited to CyveTor Server. Set your password to sign in.",
                "emailMessage.acceptInvitation", "Set password"),
            _ => ("emailMessage.passwordResetMailText",
                "A new password was requested for your CyveTor Server account. If you did not request it, ignore this mail.",
                "emailMessage.resetPassword", "Reset password"),
        };
        // The URL is encoded once and used both in the href and as visible text. The plain link
        // under the button can still be opened when the styled button does not work.
        var url = WebUtility.HtmlEncode(mail.SetPasswordUrl);
        return $"""
            <p>{WebUtility.HtmlEncode(mail.Translation.Mapper.GetValueOrDefault(textKey) ?? text)}</p>
            <p><a href="{url}" style="display:inline-block;padding:10px 20px;background:#1a73e8;color:#fff;text-decoration:none;border-radius:4px">{WebUtility.HtmlEncode(mail.Translation.Mapper.GetValueOrDefault(buttonKey) ?? button)}</a></p>
            <p style="font-size:12px;color:#666">{WebUtility.HtmlEncode(mail.Translation.Mapper.GetValueOrDefault("emailMessage.linkFallbackText") ?? "If the button does not work, open this link:")}<br><a href="{url}">{url}</a></p>
            """;
    }
}
