/*
 * Holds the title and the settings text for a shared report's home page.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Share.Model.ViewModel;

public class SharedReportHomeModel
{
    public string? Title { get; set; }
    public string? Settings { get; set; }
}
