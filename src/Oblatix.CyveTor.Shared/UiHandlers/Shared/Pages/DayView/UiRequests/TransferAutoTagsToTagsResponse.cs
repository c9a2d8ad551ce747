using Oblatix.CyveTor.Shared.Tagging;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// How copying the auto tags went.
/// </summary>
public record TransferAutoTagsToTagsResponse(TransferAutoTagsToTagsResultCode ResultCode);
