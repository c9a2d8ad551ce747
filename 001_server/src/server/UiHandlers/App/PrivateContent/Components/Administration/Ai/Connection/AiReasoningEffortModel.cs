/*
 * Lists AI reasoning effort levels, None being zero and ExtraHigh four.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.Connection;

public enum AiReasoningEffortModel
{
    None,
    Low,
    Medium,
    High,
    ExtraHigh
}
