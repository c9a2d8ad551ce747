/*
 * Reports whether a password validation succeeded, with an optional message.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;

public class ValidatePasswordResponseModel
{
	public bool Success { get; set; }
	public string? Message { get; set; }
}
