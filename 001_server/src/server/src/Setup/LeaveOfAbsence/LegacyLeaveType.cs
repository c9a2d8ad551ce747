/*
 * Builds the older leave-type shape, using a translated name when a translation key exists.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public record LegacyLeaveType(int Id, string Name, string Color, string SpecialType, bool IsEditable)
{
    /// <summary>
    /// Null input returns null, and the attribute tells nullable analysis so.
    /// </summary>
    [return: NotNullIfNotNull(nameof(leaveType))]
    public static LegacyLeaveType Create(LeaveType leaveType, ITranslation translation)
    {
        if (leaveType == null)
            return null;
        // SpecialType is sent as text, or null when unset, and only types without one are marked
        // editable.
        return new LegacyLeaveType(
            leaveType.Id,
            leaveType.NameTranslationKey == null ? leaveType.Name : translation.Translate(leaveType.NameTranslationKey),
            leaveType.Color,
            leaveType.SpecialType?.ToString(),
            leaveType.SpecialType == null);
    }
}
