/*
 * Holds an account's directory profile fields, separate from its external key and status verdict.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod {
    /// <summary>Directory details of an account.</summary>
    public record DirectoryAccountProfile(
        string Username,
        string Email,
        string Name,
        string AccountType) {

        /// <summary>
        /// DirectoryAccountLookup.Found uses this to project a found account.
        /// </summary>
        public static DirectoryAccountProfile From(DirectoryAccount account) =>
            new(account.Username, account.Email, account.Name, account.AccountType);
    }
}
