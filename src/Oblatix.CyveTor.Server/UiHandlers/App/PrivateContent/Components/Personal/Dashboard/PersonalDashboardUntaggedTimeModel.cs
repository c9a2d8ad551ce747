using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

/// <summary>
/// The user's active time that no tag covers, and on how many days there was some.
/// </summary>
public record PersonalDashboardUntaggedTimeModel(TimeSpanSeconds UntaggedTime, int DaysWithUntaggedTime);
