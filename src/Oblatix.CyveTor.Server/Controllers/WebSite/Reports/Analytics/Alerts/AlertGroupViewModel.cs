namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Alerts;

/// <summary>
/// The alerts of one kind for one user: the days on which the alert applies.
/// </summary>
public record AlertGroupViewModel(int UserId, string Name, DateOnly[] Alerts);
