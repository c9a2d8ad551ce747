/*
 * Converts reasoning effort between the Microsoft.Extensions.AI ReasoningEffort enum and the admin
 * UI's AiReasoningEffortModel. The two switches mirror each other member by member, so Medium
 * mapped to the model and back returns Medium.
 */
using Microsoft.Extensions.AI;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.Connection;

public static class AiReasoningEffortModelExtensions
{
    /// <summary>
    /// Any value outside the five listed members, such as an arbitrary integer cast to the enum,
    /// throws ArgumentOutOfRangeException instead of falling back to a default.
    /// </summary>
    public static AiReasoningEffortModel ToModel(this ReasoningEffort effort) => effort switch
    {
        ReasoningEffort.None => AiReasoningEffortModel.None,
        ReasoningEffort.Low => AiReasoningEffortModel.Low,
        ReasoningEffort.Medium => AiReasoningEffortModel.Medium,
        ReasoningEffort.High => AiReasoningEffortModel.High,
        ReasoningEffort.ExtraHigh => AiReasoningEffortModel.ExtraHigh,
        _ => throw new ArgumentOutOfRangeException(nameof(effort), effort, null)
    };

    /// <summary>
    /// Same five-way mapping in reverse; unlisted values throw likewise.
    /// </summary>
    public static ReasoningEffort ToReasoningEffort(this AiReasoningEffortModel model) => model switch
    {
        AiReasoningEffortModel.None => ReasoningEffort.None,
        AiReasoningEffortModel.Low => ReasoningEffort.Low,
        AiReasoningEffortModel.Medium => ReasoningEffort.Medium,
        AiReasoningEffortModel.High => ReasoningEffort.High,
        AiReasoningEffortModel.ExtraHigh => ReasoningEffort.ExtraHigh,
        _ => throw new ArgumentOutOfRangeException(nameof(model), model, null)
    };
}
