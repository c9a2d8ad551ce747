namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

/// <summary>
/// The time a user spent in the groups of a category (none: groups without a category).
/// </summary>
public record CategoryTime(int UserId, int? CategoryId, TimeSpan Duration);
