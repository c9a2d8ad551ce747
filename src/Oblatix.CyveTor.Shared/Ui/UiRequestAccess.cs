namespace Oblatix.CyveTor.Shared.Ui;

/// <summary>
/// Who may send a UI request: anyone (<see cref="None"/>), a signed-in user (<see cref="Authenticated"/>), or an
/// administrator (<see cref="Administration"/>).
/// </summary>
public enum UiRequestAccess
{
    None = 0,
    Authenticated = 1,
    Administration = 2
}
