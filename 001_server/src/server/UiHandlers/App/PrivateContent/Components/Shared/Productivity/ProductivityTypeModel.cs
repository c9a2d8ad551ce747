/*
 * Lists productivity types; Ignore is zero, so it is the default.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Shared.Productivity;

public enum ProductivityTypeModel
{
    Ignore,
    Productive,
    Unproductive
}
