using Oblatix.CyveTor.Shared.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

/// <summary>
/// The time a user spent in groups of a productivity (none: groups without one).
/// </summary>
public record ProductivityTime(int UserId, ProductivityType? ProductivityType, TimeSpan Duration);
