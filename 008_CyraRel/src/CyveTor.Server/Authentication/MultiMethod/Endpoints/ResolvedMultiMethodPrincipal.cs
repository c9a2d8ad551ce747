using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;


/// <summary>
/// The account behind a multi-method principal, and which method established it.
/// </summary>
public record ResolvedMultiMethodPrincipal(ServerUser User, string MethodType, string ExternalKey);
