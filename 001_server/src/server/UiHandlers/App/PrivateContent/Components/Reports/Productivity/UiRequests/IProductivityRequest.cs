/*
 * Declares the same request members as ICategoriesRequest, for productivity reports: dates, users,
 * team, days, hours.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

public interface IProductivityRequest
{
    DateOnly From { get; }
    DateOnly To { get; }
    string[] UserIds { get; }
    int? TeamId { get; }
    string DaysOfWeek { get; }
    string HoursOfDay { get; }
}
