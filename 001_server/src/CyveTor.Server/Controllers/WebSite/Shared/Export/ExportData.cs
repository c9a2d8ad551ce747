/*
 * Holds tabular export content as rows of untyped cell values.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Export;

public class ExportData
{
	public object[][] Table;
}
