/*
 * Gets the type's attribute of type T, or null where none is applied, optionally looking at base
 * types.
 */
namespace Oblatix.CyveTor.Shared.Helpers;

public static class TypeExtensions
{
    public static T? GetCustomAttribute<T>(this Type type, bool inherit) where T : Attribute =>
        (T?)Attribute.GetCustomAttribute(type, typeof(T), inherit);
}
