using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.ClientSettings;

/// <summary>
/// Turns the stored deployment file back into what it is shown or used as.
/// </summary>
public static class DeploymentFileDtoExtensions
{
    public const string PasswordMask = "********";

    /// <summary>
    /// The stored (encrypted) password becomes the mask where <paramref name="transformPassword"/>, so that it is
    /// never shown, else the password itself.
    /// </summary>
    public static void TransformBackJson(this DeploymentFileDto deploymentFile, bool transformPassword)
    {
        if (deploymentFile.Server is not { Password: { Length: > 0 } password } server)
        {
            return;
        }

        server.Password = transformPassword ? PasswordMask : EncryptionHelper.Decrypt(password);
    }
}
