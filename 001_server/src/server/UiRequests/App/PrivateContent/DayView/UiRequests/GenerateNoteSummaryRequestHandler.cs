/*
 * Generates an AI summary of the current user's notes for a time range and tag combination.
 * NoteSummaryPromptBuilder builds a system prompt and a user prompt. If the prompt is null, the
 * handler returns a null summary before any limit check or AI call. Otherwise it asserts the daily
 * chat limit, creates a chat client from a global settings snapshot, sends the two messages in one
 * request, records token usage, and returns the trimmed reply text.
 */
using Oblatix.CyveTor.Server.Ai.NoteSummary;
using Oblatix.CyveTor.Shared.Ai;
using Oblatix.CyveTor.Shared.Ai.Chat.Diagnostics;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Ai.NoteSummary.UiRequests;
using Microsoft.Extensions.AI;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class GenerateNoteSummaryRequestHandler(
    IUserAccessor _userAccessor,
    NoteSummaryPromptBuilder _promptBuilder,
    AiChatClientFactory _aiChatClientFactory,
    GlobalAppSettings _globalAppSettings,
    ChatUsageLimits _usageLimits,
    AiUsageRecorder _usageRecorder) : IRequestHandler<GenerateNoteSummaryRequest, GenerateNoteSummaryResponse>
{
    public async Task<GenerateNoteSummaryResponse> Handle(GenerateNoteSummaryRequest request, CancellationToken cancellationToken)
    {
        var userId = _userAccessor.User.UserId;

        var prompt = await _promptBuilder.BuildAsync(
            userId,
            request.FromTime,
            request.ToTime,
            request.TagCombination,
            cancellationToken).ConfigureAwait(false);

        // Returning here means a null prompt uses neither the daily quota nor an AI request.
        if (prompt == null)
            return new GenerateNoteSummaryResponse(null);

        await _usageLimits.AssertDailyLimitNotReachedAsync(
            userId,
            "NoteSummary/DailyLimitReached",
            cancellationToken).ConfigureAwait(false);

        var aiSettings = _globalAppSettings.GetSnapshot();
        // The using declaration disposes the chat client when Handle returns, after usage has been
        // recorded from it.
        using var chatClient = _aiChatClientFactory.CreateChatClient(aiSettings);

        var messages = new List<ChatMessage>
        {
            new(ChatRole.System, prompt.SystemPrompt),
            new(ChatRole.User, prompt.UserPrompt),
        };

        var response = await chatClient.GetResponseAsync(messages, cancellationToken: cancellationToken).ConfigureAwait(false);

        // Recording needs both the same client and response.Usage, so it must run before the
        // client is disposed at the end of the method.
        await _usageRecorder.RecordAsync(userId, chatClient, response.Usage).ConfigureAwait(false);

        return new GenerateNoteSummaryResponse(response.Text.Trim());
    }
}
