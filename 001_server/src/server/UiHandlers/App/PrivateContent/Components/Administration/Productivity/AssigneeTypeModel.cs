/*
 * Lists assignee kinds, with User pinned to zero and Team one.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public enum AssigneeTypeModel
{
    User = 0,
    Team = 1
}
