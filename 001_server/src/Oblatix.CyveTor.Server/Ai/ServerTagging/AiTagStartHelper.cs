using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Ai;
using Oblatix.CyveTor.Shared.Ai.Chat.Diagnostics;
using Oblatix.CyveTor.Shared.Ai.Tagging;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Ai.Tagging;

/// <summary>
/// Shared pre-flight for AI row-start endpoints: feature enabled, AI configured,
/// edit-authorised caller and daily cap not reached. Throws
/// <see cref="OperationValidationException"/> with a stable error code per failure mode.
/// </summary>
public class AiTagStartHelper
{
    /// <summary>
    /// These codes are what callers receive on the thrown exception, so renaming one changes the
    /// failure code callers see.
    /// </summary>
    public const string DisabledErrorCode = "AiTagging/Disabled";
    public const string NotConfiguredErrorCode = "AiTagging/NotConfigured";
    public const string DailyLimitReachedErrorCode = "AiTagging/DailyLimitReached";

    private readonly GlobalAppSettings _appSettings;
    private readonly AiChatClientFactory _chatClientFactory;
    private readonly ServerTagEditingUserHelper _tagEditingUserHelper;
    private readonly ChatUsageLimits _usageLimits;

    public AiTagStartHelper(
        GlobalAppSettings appSettings,
        AiChatClientFactory chatClientFactory,
        ServerTagEditingUserHelper tagEditingUserHelper,
        ChatUsageLimits usageLimits)
    {
        _appSettings = appSettings;
        _chatClientFactory = chatClientFactory;
        _tagEditingUserHelper = tagEditingUserHelper;
        _usageLimits = usageLimits;
    }

    /// <summary>
    /// Runs every pre-check and resolves the target user. The returned user is reused as
    /// the usage owner so the daily cap charges the same user the run will write as.
    /// </summary>
    public async Task<ServerUser> GetUserForRunAsync(int? userId, CancellationToken cancellationToken)
    {
        // One snapshot serves both settings checks, so the enabled flag and the configuration
        // check read the same settings.
        var snapshot = _appSettings.GetSnapshot();

        // The settings checks come before the user lookup and usage query, so a disabled or
        // unconfigured feature fails without reading user or usage data.
        if (!snapshot.GetAiTaggingSettings().Enabled)
            throw new OperationValidationException("AI tagging is disabled", DisabledErrorCode);

        if (!_chatClientFactory.IsConfigured(snapshot))
            throw new OperationValidationException("AI is not configured", NotConfiguredErrorCode);

        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(userId, cancellationToken)
            .ConfigureAwait(false);

        // The cap is checked against the resolved user's id, never the raw userId argument, which
        // may be null.
        await _usageLimits.AssertDailyLimitNotReachedAsync(user.UserId, DailyLimitReachedErrorCode, cancellationToken)
            .ConfigureAwait(false);

        return user;
    }
}
