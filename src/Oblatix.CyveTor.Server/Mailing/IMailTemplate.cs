namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// Writes the HTML body content of the mails whose view model names this template
/// (<see cref="IMailTemplateViewModel.TemplateName"/>); <see cref="MailGenerator"/> puts it in the common layout.
/// </summary>
public interface IMailTemplate
{
    string TemplateName { get; }

    string RenderBody(IMailTemplateViewModel model);
}
