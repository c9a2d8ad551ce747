/*
 * Groups data by Team or User, numbered from one so zero names neither.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports;

public enum GroupByProductivityCategoriesData
{
    Team = 1,
    User = 2,
}
