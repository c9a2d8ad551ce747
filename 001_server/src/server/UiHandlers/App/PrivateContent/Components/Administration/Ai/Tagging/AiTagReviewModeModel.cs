using Oblatix.CyveTor.Shared.Ai.Tagging;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.Tagging;

/// <summary>
/// The review queue mode selected in the administration UI.
/// </summary>
public enum AiTagReviewModeModel
{
    /// <summary>
    /// None is chosen whenever Enabled is false, even if an auto-accept day count is also stored,
    /// because ToModel tests Enabled before AutoAcceptAfterDays.
    /// </summary>
    None,
    Manual,
    /// <summary>
    /// Timed is the only mode that carries the day count passed to ToReviewSettings; None and
    /// Manual ignore it.
    /// </summary>
    Timed
}

public static class AiTagReviewModeModelExtensions
{
    /// <summary>
    /// Classifies persisted settings as one of the three supported modes. Missing settings are shown as manual review.
    /// </summary>
    public static AiTagReviewModeModel ToModel(this AiTagReviewSettings? review) => review switch
    {
        not null and { Enabled: false } => AiTagReviewModeModel.None,
        not null and { AutoAcceptAfterDays: not null } => AiTagReviewModeModel.Timed,
        _ => AiTagReviewModeModel.Manual
    };

    /// <summary>
    /// Converts the UI mode back into a review policy. The auto-accept value is only used for <see cref="AiTagReviewModeModel.Timed"/>.
    /// </summary>
    public static AiTagReviewSettings ToReviewSettings(this AiTagReviewModeModel model, int autoAcceptAfterDays) => model switch
    {
        AiTagReviewModeModel.None => AiTagReviewSettings.Disabled,
        AiTagReviewModeModel.Timed => AiTagReviewSettings.AutoAcceptAfter(autoAcceptAfterDays),
        _ => AiTagReviewSettings.Manual
    };
}
