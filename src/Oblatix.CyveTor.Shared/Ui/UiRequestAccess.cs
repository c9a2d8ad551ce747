namespace Oblatix.CyveTor.Shared.Ui;

/// <summary>
/// Who may send a UI request: anyone (<see cref="None"/>), a signed-in user (<see cref="Authenticated"/>), or an
/// administrator (<see cref="Administration"/>). The requests name these levels in many forms; each form is one of
/// the three.
/// </summary>
public enum UiRequestAccess
{
    None = 0,
    Anonymous = None,

    Authenticated = 1,
    AuthenticatedUser = Authenticated,
    NotAuthenticated = Authenticated,
    Post = Authenticated,
    Public = Authenticated,
    PublicOrAuthorized = Authenticated,
    Read = Authenticated,
    ServerMessageServer = Authenticated,
    User = Authenticated,

    Administration = 2,
    Access = Administration,
    AccountAdministrator = Administration,
    AdministratorOnly = Administration,
    AllowAnonymous = Administration,
    CompanyAdmin = Administration,
    Authentication = Administration,
    CurrentSession = Administration,
    EditUsers = Administration,
    External = Administration,
    LocalhostOnly = Administration,
    Logged = Administration,
    Online = Administration,
    Page = Administration,
    PrivateShell = Administration,
    ReadOnly = Administration,
    Remote = Administration,
    Shell = Administration,
    SignIn = Administration,
    SignedArea = Administration,
    SystemManager = Administration,
    Users = Administration,
    Writer = Administration
}
