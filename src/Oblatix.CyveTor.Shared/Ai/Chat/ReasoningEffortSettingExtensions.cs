using Microsoft.Extensions.AI;

namespace Oblatix.CyveTor.Shared.Ai.Chat;

/// <summary>
/// Converts a <see cref="ReasoningEffort"/> to and from the text stored in the settings (its name, e.g. <c>High</c>).
/// </summary>
public static class ReasoningEffortSettingExtensions
{
    public static string ToSettingValue(this ReasoningEffort effort) => effort.ToString();

    /// <summary>The reasoning effort the setting value names; null where it is empty or names none.</summary>
    public static ReasoningEffort? FromSettingValue(this string? value) =>
        Enum.TryParse<ReasoningEffort>(value, true, out var effort) && Enum.IsDefined(effort) ? effort : null;
}
