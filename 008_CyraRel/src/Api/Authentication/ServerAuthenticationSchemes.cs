/*
 * Names of the authentication schemes shared by registration, policies and the selector.
 */
namespace Oblatix.CyveTor.Server.Authentication;

public class ServerAuthenticationSchemes
{
    public static string AuthenticationTypeSelector = "AuthenticationTypeSelector";
    public static string NTLM = "NTLM";
    public static string Cookies = "Cookies";
    public static string OAuth = "OAuth";
}
