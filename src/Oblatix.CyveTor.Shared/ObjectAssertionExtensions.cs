/*
 * Null checks that return the checked value and name the checked expression in the error message.
 */
using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Shared;

public static class ObjectAssertionExtensions
{
    /// <summary>
    /// The value; throws where it is null.
    /// </summary>
    public static T MustNotBeNull<T>(this T? value, [CallerArgumentExpression(nameof(value))] string? name = null) where T : class =>
        value ?? throw new InvalidOperationException($"{name} must not be null.");

    /// <summary>
    /// This overload is for nullable value types and returns the unwrapped value. For example, for
    /// x.Count the message reads "x.Count must not be null."
    /// </summary>
    public static T MustNotBeNull<T>(this T? value, [CallerArgumentExpression(nameof(value))] string? name = null) where T : struct =>
        value ?? throw new InvalidOperationException($"{name} must not be null.");
}
