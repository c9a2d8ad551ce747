using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Ai.Chat.Diagnostics;

/// <summary>
/// The daily cap on a user's AI usage: the tokens of a (UTC) day may not exceed the setting
/// <c>ai.usage.dailyTokenLimit</c>; without that setting there is no cap.
/// </summary>
public class ChatUsageLimits(GlobalAppSettings appSettings, AiUsageDatabase usageDatabase, TimeProvider timeProvider)
{
    public async Task<bool> IsDailyLimitReachedAsync(int userId, CancellationToken cancellationToken)
    {
        var limit = appSettings.GetSnapshot().Get<long?>("ai.usage.dailyTokenLimit");
        if (limit is not > 0)
        {
            return false;
        }

        var usage = await usageDatabase.GetAsync(userId, AiUsageRecorder.GetUsageDay(timeProvider), cancellationToken).ConfigureAwait(false);
        return usage.Sum(u => u.TotalTokens) >= limit.Value;
    }

    /// <summary>Throws an <see cref="OperationValidationException"/> with the error code where the cap is reached.</summary>
    public async Task AssertDailyLimitNotReachedAsync(int userId, string errorCode, CancellationToken cancellationToken)
    {
        if (await IsDailyLimitReachedAsync(userId, cancellationToken).ConfigureAwait(false))
        {
            throw new OperationValidationException("The daily AI usage limit is reached.", errorCode);
        }
    }
}
