/*
 * Lists AI tag review modes: none, timed or manual.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.Tagging;

public enum AiTagReviewModeModel
{
    None,
    Timed,
    Manual
}
