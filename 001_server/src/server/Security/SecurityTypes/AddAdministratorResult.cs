/*
 * Lists outcomes of adding an administrator, from created to method-not-enabled.
 */
namespace Oblatix.CyveTor.Server.Security.SecurityTypes;

public enum AddAdministratorResult
{
    Created,
    CreatedArchived,
    InvalidUsername,
    InvalidPassword,
    NotFound,
    AlreadyExists,
    MethodNotEnabled
}
