/*
 * Defines the account data sent to the add-user UI, built from a DirectoryAccount by copying its
 * Username, Name and Email.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

public record DirectoryAccountModel(string Username, string Name, string Email)
{
  public static DirectoryAccountModel Create(DirectoryAccount account) =>
    new(account.Username, account.Name, account.Email);
}
