namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Whether time counts as active where it has any of the listed tags or only where it has all of them.
/// </summary>
public enum ActiveTagsType
{
    Or,
    And
}
