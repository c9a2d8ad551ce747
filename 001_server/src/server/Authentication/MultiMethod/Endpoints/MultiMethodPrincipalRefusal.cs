/*
 * Lists why a principal is refused; None means no refusal applies.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;

public enum MultiMethodPrincipalRefusal
{
    None,

    NoUsableSession,

    AccountNotActive
}
