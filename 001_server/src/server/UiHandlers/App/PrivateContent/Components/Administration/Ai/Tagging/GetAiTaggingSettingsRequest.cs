/*
 * Declares the administration-only request for reading the AI tagging settings; it takes no
 * parameters and answers with a GetAiTaggingSettingsResponse.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.Tagging;

#region Get Settings

[UiRequest(UiRequestAccess.Administration)]
public record GetAiTaggingSettingsRequest : IRequest<GetAiTaggingSettingsResponse>;

#endregion
