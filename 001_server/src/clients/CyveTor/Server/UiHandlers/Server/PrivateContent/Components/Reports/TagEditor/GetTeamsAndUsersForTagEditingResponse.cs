/*
 * Response record holding the user and team picker data for the tag editor.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

public record GetTeamsAndUsersForTagEditingResponse(UserPickerModel UserPickerData);
