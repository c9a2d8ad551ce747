/*
 * Exception type with the three standard constructor forms, each passing its arguments to the base
 * Exception.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

public class SHA1EncryptionNotSupportedException : Exception
{
    public SHA1EncryptionNotSupportedException()
    {
    }

    public SHA1EncryptionNotSupportedException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the causing exception as InnerException, so callers can inspect it.
    /// </summary>
    public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner)
    {
    }
}
