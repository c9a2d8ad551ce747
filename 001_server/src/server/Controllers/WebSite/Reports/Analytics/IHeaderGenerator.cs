/*
 * Declares a settable array of header titles, generic over an input type.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

public interface IHeaderGenerator<in T>
{
    string[] Titles { get; set; }
}
