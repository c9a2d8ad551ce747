namespace Oblatix.CyveTor.Server.SharedReports;

/// <summary>
/// A report shared by a link (its hash), limited to tag combinations and a billable filter.
/// </summary>
public record SharedReport(int Id, string Hash, string Name, string[] TagCombinations, int BillableFilterType);
