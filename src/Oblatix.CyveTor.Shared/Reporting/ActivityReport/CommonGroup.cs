using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// A group as reports show it across all timelines: the groups of one type with the same display key (ignoring
/// case), with the first name, color and icons found. Its id is computed from type and key, so it is the same on
/// every server start.
/// </summary>
public record CommonGroup(int Id, ReportGroupType Type, string DisplayKey, string Name, string? Color, byte[]? Icon16, byte[]? Icon32)
{
    public static int CreateId(ReportGroupType type, string displayKey) =>
        BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes($"{type}:{displayKey.ToUpperInvariant()}"))) & int.MaxValue;
}
