// Stand-in for a user account of a Microsoft Entra ID tenant, as Microsoft Graph describes it (tests only).
namespace CyraRel.Tests.Stubs.Entra;

/// <summary>
/// A user of the stand-in tenant: what the tokens say about it and what Microsoft Graph answers for it.
/// </summary>
public sealed class EntraAccount(string userPrincipalName, string displayName)
{
    public string Id { get; } = Guid.NewGuid().ToString("D");
    public string UserPrincipalName { get; set; } = userPrincipalName;
    public string? Mail { get; set; } = userPrincipalName;
    public string DisplayName { get; set; } = displayName;
    public bool AccountEnabled { get; set; } = true;

    public Dictionary<string, object?> ToGraphUser() => new()
    {
        ["id"] = Id, ["userPrincipalName"] = UserPrincipalName, ["mail"] = Mail, ["displayName"] = DisplayName,
        ["accountEnabled"] = AccountEnabled
    };
}
