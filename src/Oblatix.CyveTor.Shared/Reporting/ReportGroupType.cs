namespace Oblatix.CyveTor.Shared.Reporting;

/// <summary>
/// The kinds of groups that reports sum activities by, each a group of one timeline type or, for tag combinations, a
/// group list of the tag timelines.
/// </summary>
public enum ReportGroupType : byte
{
    Application,
    Document,
    ComputerUsage,
    Tag,
    TagCombination
}
