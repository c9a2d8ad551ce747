/*
 * Sends a Mail by posting JSON to the configured mailing URL instead of using SMTP. WebMailMapper
 * splits the To list into batches of at most 500 and turns each batch into a WebMail object.
 * WebMailSender serializes and posts each one, collecting errors and the addresses of batches that
 * went through. It then raises them all together as one MailSendException.
 */
using System.Net.Mail;
using Oblatix.CyveTor.Server.Mailing.Web.Model;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Json;
using Newtonsoft.Json;
using WebAttachment = Oblatix.CyveTor.Server.Mailing.Web.Model.WebMailAttachment;

namespace Oblatix.CyveTor.Server.Mailing.Web;

public static class WebMailMapper
{
	private const int MaxRecipientBatchCount = 500;

	public static IEnumerable<(WebMail Mail, MailAddress[] RecipientsBatch)> CreateWebMails(
		this Mail mail)
	{
		// Batches are produced lazily: 1,200 recipients give batches of 500, 500 and 200, so three
		// posts. Each batch rebuilds its attachments and rereads their files.
		foreach (var recipientsBatch in mail.To.Batch(MaxRecipientBatchCount))
		{
			var webMail = new WebMail
			{
				From = mail.From.CreateEmailAddress(),
				Recipients = recipientsBatch.Select(to => to.CreateRecipients()).ToArray(),
				Subject = mail.Subject,
				Contents =
				[
					mail.HtmlContent.CreateHtmlContent(),
				],
				Attachments = mail.Attachments
					.Select(a => a.CreateAttachment())
					.ToArray()
			};
			yield return (webMail, recipientsBatch.ToArray());
		}
	}

	private static WebMailRecipients CreateRecipients(this MailAddress mailAddress) =>
		new()
		{
			To = [mailAddress.CreateEmailAddress()]
		};

	private static WebMailEmailAddress CreateEmailAddress(this MailAddress mailAddress) =>
		new()
		{
			Email = mailAddress.Address,
			Name = mailAddress.DisplayName
		};

	private static WebMailContent CreateHtmlContent(this string htmlContent) =>
		new()
		{
			Type = "text/html",
			Value = htmlContent
		};

	/// <summary>
	/// Reads the file named by FileName from disk and base64-encodes it; Name falls back to that
	/// path's file name.
	/// </summary>
	private static WebAttachment CreateAttachment(this Attachment attachment) =>
		new()
		{
			ContentId = attachment.ContentId,
			Content = Convert.ToBase64String(File.ReadAllBytes(attachment.FileName)),
			Type = attachment.ContentType,
			FileName = attachment.Name ?? Path.GetFileName(attachment.FileName),
			Disposition = attachment.IsInline ? "inline" : "attachment"
		};
}

public class WebMailSender(
	IGlobalAppSettingsSnapshot appSettingsSnapshot,
	IHttpClientFactory httpClientFactory)
	: IMailSender
{
	public async Task SendAsync(Mail mail, bool throwOnFirstError, CancellationToken cancellationToken)
	{
		var url = appSettingsSnapshot.MailingUrl();
		if (string.IsNullOrEmpty(url))
		{
			throw new InvalidOperationException("Mail url not set.");
		}

		var exceptions = new List<Exception>();
		var successfullySentTo = new List<MailAddress>();
		try
		{
			using var httpClient = httpClientFactory.CreateClient();
			foreach (var (webMail, mailAddresses) in mail.CreateWebMails())
			{
				try
				{
					var serializedMail = JsonConvert.SerializeObject(webMail, JsonSettings.Default);
					using var response = await httpClient.PostAsync(url,
							new StringContent(serializedMail, System.Text.Encoding.UTF8, MediaTypes.ApplicationJson), cancellationToken)
						.ConfigureAwait(false);
					response.EnsureSuccessStatusCode();
					// Reached only after a success status, so this list holds only the addresses
					// of batches the endpoint accepted.
					successfullySentTo.AddRange(mailAddresses);
				}
				catch (Exception ex)
				{
					exceptions.Add(ex);
					if (throwOnFirstError)
					{
						break;
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Catches failures outside a single post, such as creating the client or building the
			// next batch, where attachment files are read; the loop stops there.
			exceptions.Add(ex);
		}

		if (exceptions.Any())
		{
			throw new MailSendException(exceptions, successfullySentTo, captchaRequired: false);
		}
	}
}
