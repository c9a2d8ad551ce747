namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// The kind of activity group that an assignment categorizes.
/// </summary>
public enum AssignmentGroupType
{
    Application,
    Document,
    WebSite
}
