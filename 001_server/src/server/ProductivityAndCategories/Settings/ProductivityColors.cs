/*
 * Holds productivity color strings; Productive and Unproductive reference CSS custom properties
 * through var().
 */
namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

public static class ProductivityColors
{
    public const string Productive = "var(--productivity-productive-bg)";
    public const string Unproductive = "var(--productivity-unproductive-bg)";
    public const string Ignore = "";
}
