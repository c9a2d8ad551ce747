namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// The kind of activity group that an assignment categorizes: an application, an application's window title, a
/// document or a web site.
/// </summary>
public enum AssignmentGroupType
{
    Application,
    Document,
    WebSite,
    Title
}
