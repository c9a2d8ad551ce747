namespace Oblatix.CyveTor.Server.Ai.Tagging.Logging.Documents;

/// <summary>
/// The drafts for one user day, written when they are applied.
/// </summary>
public record AiTagOutcomeDocument(
    string OutcomeId,
    int UserId,
    DateOnly Day,
    string? RunId,
    [property: Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    AiTagOutcomeOrigin Origin,
    DateTime CreatedUtcTime,
    AiTagOutcomeDraft[] Drafts);

/// <summary>
/// One applied draft. Tag holds the activity's group list key.
/// </summary>
public record AiTagOutcomeDraft(
    int ActivityId,
    DateTimeOffset Start,
    DateTimeOffset End,
    string Tag);
