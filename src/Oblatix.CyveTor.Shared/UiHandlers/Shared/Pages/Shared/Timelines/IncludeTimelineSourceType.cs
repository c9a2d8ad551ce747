using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

/// <summary>
/// Which timelines a request serves: all of them, or only those with a public change log.
/// </summary>
public sealed class IncludeTimelineSourceType
{
    public static readonly IncludeTimelineSourceType All = new(_ => true);
    public static readonly IncludeTimelineSourceType WithPublicChangeLog = new(t => t.PublicChangeLog != null);

    private readonly Func<Timeline, bool> _includes;

    private IncludeTimelineSourceType(Func<Timeline, bool> includes) => _includes = includes;

    public bool Includes(Timeline timeline) => _includes(timeline);
}
