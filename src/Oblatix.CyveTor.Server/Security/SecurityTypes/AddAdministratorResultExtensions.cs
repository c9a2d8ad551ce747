namespace Oblatix.CyveTor.Server.Security.SecurityTypes;

/// <summary>
/// Reads an <see cref="AddAdministratorResult"/>.
/// </summary>
public static class AddAdministratorResultExtensions
{
    /// <summary>
    /// Whether the user was made an administrator (also where the user had to be archived).
    /// </summary>
    public static bool IsSuccess(this AddAdministratorResult result) =>
        result is AddAdministratorResult.Created or AddAdministratorResult.CreatedArchived;
}
