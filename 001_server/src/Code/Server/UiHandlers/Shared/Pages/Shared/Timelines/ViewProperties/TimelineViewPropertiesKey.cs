/*
 * Lookup key for view properties; either part may be null.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.Shared.Pages.Shared.Timelines.ViewProperties;

public record TimelineViewPropertiesKey(string? EnvironmentId, string? TimelineType);
