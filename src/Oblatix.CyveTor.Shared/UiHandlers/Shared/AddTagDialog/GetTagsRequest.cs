using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.AddTagDialog;

/// <summary>
/// Asks for the tags to offer when tagging as a user (null: the current user): the allowed combinations and the
/// recently used ones, with those of external sources where asked.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetTagsRequest(int? UserId, bool IncludeExternalSources) : IRequest<GetTagsResponse>;
