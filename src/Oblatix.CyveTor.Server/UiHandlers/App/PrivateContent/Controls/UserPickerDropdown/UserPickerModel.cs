namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown;

/// <summary>
/// What the user picker offers the current user: everyone (where all teams may be seen), the user, the teams and the
/// other users.
/// </summary>
public record UserPickerModel(UserPickerTeamModel? Everyone, UserPickerUserModel Me, UserPickerTeamModel[] Teams, UserPickerUserModel[] Users);
