namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Calendar;

/// <summary>
/// A user row of the calendar: whether the current user pinned it and may edit its leaves.
/// </summary>
public record CalendarChartUserModel(int UserId, string DisplayName, bool IsPinned, bool CanBeEdited);
