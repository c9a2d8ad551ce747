using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

/// <summary>
/// A leave type with its name in the user's language.
/// </summary>
public record LeaveTypeWithTranslatedName(int Id, string Name, string Color)
{
    public static LeaveTypeWithTranslatedName Create(LeaveType leaveType, ITranslation translation) => new(leaveType.Id,
        leaveType.NameTranslationKey == null ? leaveType.Name : translation.Translate(leaveType.NameTranslationKey), leaveType.Color);
}
