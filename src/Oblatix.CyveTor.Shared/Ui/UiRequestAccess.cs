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
    PublicOrAuthorized = Authenticated,

    Administration = 2,
    Access = Administration,
    AccountAdministrator = Administration,
    AdministratorOnly = Administration,
    AllowAnonymous = Administration,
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
    SignedArea = Administration,
    SystemManager = Administration,
    Users = Administration
}
