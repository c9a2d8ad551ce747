namespace Oblatix.CyveTor.Shared.Reporting;

/// <summary>
/// Which activities a report reads by their status: all of them, or all but the draft tags.
/// </summary>
public enum ActivityStatusFilter
{
    Any,
    ExcludeDrafts
}
