/*
 * Shapes work-time settings for the admin pages: a user list, general settings, active-time
 * settings and per-owner custom overrides. Each class copies its values once in its constructor.
 * The override class turns optional, enableable settings into Inherit, Custom or Ignore states,
 * and it also exposes times and hours as whole seconds.
 */
using System;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Settings.General;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;

public class WorkTimeSettingsViewModel
{
    public WorkTimeUser[] Users { get; set; } = default!;

    public GeneralSettings Settings { get; set; } = default!;

    public WortTimeActiveTimeSettings ActiveTimeSettings { get; set; } = default!;

    public WorkTimeCustomWorkTimeSettings[] CustomWorkTimeSettings { get; set; } = default!;
}

public class WorkTimeUser
{
    public string UserId { get; }

    public string DisplayName { get; }

    public WorkTimeUser(ServerUser user)
    {
        UserId = user.UserId.ToString();
        DisplayName = user.DisplayName;
    }
}

/// <summary>
/// Copies the source, tag type and tag list from the server settings once, at construction.
/// </summary>
public class WortTimeActiveTimeSettings(ServerActiveTimeSettings settings)
{
    public ActiveTimeSource ActiveTimeSource { get; } = settings.Source;

    public ActiveTagsType ActiveTagsType { get; } = settings.Type;

    public string[] ActiveTagsList { get; } = settings.Tags;
}

public class WorkTimeCustomWorkTimeSettings
{
    public int OwnerId { get; }

    public CustomWorkTimeSetingsType ExpectedUserWorkHoursType { get; }

    public double? ExpectedUserWorkHours { get; }

    public CustomWorkTimeSetingsType RequiredPresenceType { get; }

    public TimeOnlySeconds? RequiredPresenceFrom { get; }

    public TimeOnlySeconds? RequiredPresenceTo { get; }

    public int? RequiredPresenceFromInSeconds { get; }

    public int? RequiredPresenceToInSeconds { get; }

    public int? ExpectedUserWorkHoursInSeconds { get; }

    public WorkTimeCustomWorkTimeSettings(CustomWorkTimeSettings settings)
    {
        OwnerId = settings.OwnerId;
        // A missing ExpectedWorkHours maps to Inherit, an enabled one to Custom and a disabled one
        // to Ignore; RequiredPresenceType below uses the same mapping.
        ExpectedUserWorkHoursType = settings.ExpectedWorkHours == null 
            ? CustomWorkTimeSetingsType.Inherit
            : settings.ExpectedWorkHours.Enabled
                ? CustomWorkTimeSetingsType.Custom
                : CustomWorkTimeSetingsType.Ignore;
        // The hours are copied even when the override is disabled, so the Ignore state can still
        // come with a value.
        ExpectedUserWorkHours = settings.ExpectedWorkHours?.Hours;

        RequiredPresenceType = settings.RequiredPresence == null
            ? CustomWorkTimeSetingsType.Inherit
            : settings.RequiredPresence.Enabled
                ? CustomWorkTimeSetingsType.Custom
                : CustomWorkTimeSetingsType.Ignore;

        RequiredPresenceFrom = settings.RequiredPresence?.StartTimeOfDay;
        RequiredPresenceTo = settings.RequiredPresence?.EndTimeOfDay;

        // The times of day are also exposed as seconds; the int cast truncates any fractional
        // part.
        RequiredPresenceFromInSeconds = RequiredPresenceFrom == null ? null : (int)RequiredPresenceFrom.Value.ToTimeSpanSeconds();
        RequiredPresenceToInSeconds = RequiredPresenceTo == null ? null : (int)RequiredPresenceTo.Value.ToTimeSpanSeconds();
        // Hours are converted to seconds with rounding by Convert.ToInt32, so 7.5 hours gives
        // 27000 seconds.
        ExpectedUserWorkHoursInSeconds = ExpectedUserWorkHours == null ? null : Convert.ToInt32(TimeSpan.FromHours(ExpectedUserWorkHours.Value).TotalSeconds);
    }
}
