namespace Oblatix.CyveTor.Shared.Mcp.Tools;

/// <summary>
/// The time buckets a group summary can be grouped into.
/// </summary>
public enum GroupByTimeModel
{
    Year,
    Month,
    Week,
    Day
}
