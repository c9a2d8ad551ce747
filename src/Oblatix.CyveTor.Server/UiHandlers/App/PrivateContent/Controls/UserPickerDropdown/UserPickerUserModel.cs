namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown;

/// <summary>
/// A user in the user picker, with the text shown for it (the name, or "me" for the current user).
/// </summary>
public record UserPickerUserModel(int UserId, string UserName, string DisplayName);
