namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown;

/// <summary>
/// A team in the user picker; team id 0 stands for everyone.
/// </summary>
public record UserPickerTeamModel(int TeamId, string TeamName);
