/*
 * Transfers a shared report's id, hash, name, tag combinations and billable filter type. Create
 * copies these five values from a SharedReport and shares its TagCombinations array reference
 * rather than cloning it.
 */
using Oblatix.CyveTor.Server.SharedReports;

namespace Oblatix.CyveTor.Server.UserDataMoving.Target;

public class SharedReportResource
{
	public int Id { get; set; }
	public string Hash { get; set; }
	public string Name { get; set; }
	public string[] TagCombinations { get; set; }
	public int BillableFilterType { get; set; }

	public static SharedReportResource Create(SharedReport sharedReport)
	{
		return new SharedReportResource
		{
			Id = sharedReport.Id,
			Hash = sharedReport.Hash,
			Name = sharedReport.Name,
			TagCombinations = sharedReport.TagCombinations,
			BillableFilterType = sharedReport.BillableFilterType,
		};
	}
}
