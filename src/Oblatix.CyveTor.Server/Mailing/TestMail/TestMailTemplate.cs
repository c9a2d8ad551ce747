using System.Net;

namespace Oblatix.CyveTor.Server.Mailing.TestMail;

/// <summary>
/// The body of the test mail: it confirms that the mail settings work and links the server.
/// </summary>
public class TestMailTemplate : IMailTemplate
{
    public string TemplateName => "TestMailMjml";

    public string RenderBody(IMailTemplateViewModel model)
    {
        var mail = (TestMailModel)model;
        var url = WebUtility.HtmlEncode(mail.ServerUrl);
        var text = mail.Translation.Mapper.GetValueOrDefault("emailMessage.testEmailText")
            ?? "This is a test email from CyveTor Server. The mail settings work.";
        return $"""
            <p>{WebUtility.HtmlEncode(text)}</p>
            <p><a href="{url}">{url}</a></p>
            """;
    }
}
