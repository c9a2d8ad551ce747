/*
 * Lists tag conflict strategies; Ask is first, so it is the default value.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

public enum TagConflictStrategy
{
    Ask,
    DoubleTag,
    FillBlanks,
    Overwrite
}
