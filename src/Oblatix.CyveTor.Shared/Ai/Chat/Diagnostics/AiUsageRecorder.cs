using Microsoft.Extensions.AI;

namespace Oblatix.CyveTor.Shared.Ai.Chat.Diagnostics;

/// <summary>
/// Records each AI request a user makes, with the tokens the endpoint reported, so that <see cref="ChatUsageLimits"/>
/// can cap a user's daily usage.
/// </summary>
public class AiUsageRecorder(AiUsageDatabase usageDatabase, TimeProvider timeProvider)
{
    /// <summary>The day usage counts on: the UTC date.</summary>
    public static DateOnly GetUsageDay(TimeProvider timeProvider) => DateOnly.FromDateTime(timeProvider.GetUtcNow().UtcDateTime);

    public Task RecordAsync(int userId, IChatClient chatClient, UsageDetails? usage)
    {
        var model = chatClient.GetService<ChatClientMetadata>()?.DefaultModelId ?? "";
        return usageDatabase.AddAsync(userId, GetUsageDay(timeProvider), model, usage, CancellationToken.None);
    }
}
