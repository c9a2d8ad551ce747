using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Timelines;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// The activities of a timeline in a span, as of its change log's last change.
/// </summary>
public class V3TimelineActivitiesResource
{
    public string TimelineKey { get; set; } = "";
    public string? LastChangeId { get; set; }
    public TimelineActivityModel[] Activities { get; set; } = [];
    public V3Link[] Links { get; set; } = [];
}
