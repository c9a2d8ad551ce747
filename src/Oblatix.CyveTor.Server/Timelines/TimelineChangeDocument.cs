using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.Timelines;

/// <summary>
/// A stored change of a timeline's public change log: change <see cref="Number"/> (1, 2 …) of the timeline published
/// under <see cref="PublishKey"/>.
/// </summary>
public record TimelineChangeDocument(string PublishKey, long Number, Change Change)
{
    public static string CreateId(string publishKey, long number) => $"{publishKey}/{number:D12}";
}
