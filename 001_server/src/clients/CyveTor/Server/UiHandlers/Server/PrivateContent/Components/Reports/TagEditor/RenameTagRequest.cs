/*
 * Request to rename a tag, given by CommonId, for the users chosen by UserId or TeamId.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.Authenticated)]
public record RenameTagRequest(int CommonId, string NewName, int? UserId, int? TeamId) : IRequest<Unit>, ITagEditorUpdateRequest;
