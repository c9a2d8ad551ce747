/*
 * Says whether custom work time settings belong to a user or team.
 */
namespace Oblatix.CyveTor.Server.Settings;

public enum CustomWorkTimeSettingsOwnerType
{
    User = 0,
    Team = 1
}
