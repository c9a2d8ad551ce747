namespace Oblatix.CyveTor.Server.Ai.Tagging.Logging;

/// <summary>
/// Where the outcome of a tag in an AI tagging run came from.
/// </summary>
public enum AiTagOutcomeOrigin
{
    /// <summary>
    /// Numbers are explicit. Keep existing ones so logged outcomes keep their meaning.
    /// </summary>
    Rejected = 0,

    RejectedAll = 1,

    ConfirmedAll = 2,

    ConfirmedByChat = 3,

    ConfirmedBySweep = 4,

    ConfirmedByNoReviewSave = 5,

    ReplacedByRun = 6,
}
