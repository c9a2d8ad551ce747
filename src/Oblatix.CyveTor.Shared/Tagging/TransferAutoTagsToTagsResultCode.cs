namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// How copying auto tags to tags went: all copied, or some left out because their tags are not allowed.
/// </summary>
public enum TransferAutoTagsToTagsResultCode
{
    Success,
    SomeTagsNotAllowed
}
