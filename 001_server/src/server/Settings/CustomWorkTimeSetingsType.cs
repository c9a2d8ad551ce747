/*
 * Chooses whether custom work time settings are ignored, inherited or custom.
 */
namespace Oblatix.CyveTor.Server.Settings;

public enum CustomWorkTimeSetingsType
{
    Ignore,
    Inherit,
    Custom
}
