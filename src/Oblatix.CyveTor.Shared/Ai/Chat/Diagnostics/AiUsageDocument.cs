namespace Oblatix.CyveTor.Shared.Ai.Chat.Diagnostics;

/// <summary>
/// What one user spent on one model on one (UTC) day: the requests and their tokens.
/// </summary>
public record AiUsageDocument(
    string UsageId,
    int UserId,
    DateOnly Day,
    string Model,
    int Requests,
    long InputTokens,
    long OutputTokens,
    long TotalTokens);
