/*
 * Creates or edits a user-defined AI starter message after an administrator check. Title and
 * instructions are trimmed and validated, and any Id that belongs to a system message is refused,
 * all before a settings updater is taken. The updater's scope depends on whether multitenancy is
 * on. The message is merged into the starter-message settings, set on the updater and committed,
 * and the updater is disposed on every path.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.StarterMessages;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Ai.Chat;
using Oblatix.CyveTor.Shared.Ai.Chat.StarterMessages;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.StarterMessages;

public class SaveAiStarterMessageRequestHandler(
    GlobalAppSettings appSettings,
    IMultitenancySettings multitenancySettings,
    IAuthorizationTokenAccessor authorizationTokenAccessor)
    : IRequestHandler<SaveAiStarterMessageRequest, Unit>
{
    /// <summary>
    /// Both limits apply to the trimmed text, so a title of "  abc  " counts as 3 characters.
    /// </summary>
    public const int MaxTitleLength = 100;
    public const int MaxInstructionsLength = 4000;

    public async Task<Unit> Handle(SaveAiStarterMessageRequest request, CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageSettings);

        var title = request.Title.Trim();
        // A null Instructions becomes empty and is then rejected as required below.
        var instructions = request.Instructions?.Trim() ?? string.Empty;

        if (title.Length == 0) throw new InvalidOperationException("Title is required.");
        if (title.Length > MaxTitleLength) throw new InvalidOperationException($"Title can be at most {MaxTitleLength} characters.");
        if (instructions.Length == 0) throw new InvalidOperationException("Instructions are required.");
        if (instructions.Length > MaxInstructionsLength) throw new InvalidOperationException($"Instructions can be at most {MaxInstructionsLength} characters.");
        // Runs after the length checks, so an over-long title sent with a system Id reports the
        // length error rather than this one.
        if (AiStarterMessages.System.Any(x => x.Id == request.Id)) throw new InvalidOperationException("System starter messages cannot be edited.");

        // With multitenancy enabled the default updater is used; otherwise the change goes to the
        // global scope.
        var updater = multitenancySettings.Enabled
            ? await appSettings.GetUpdaterAsync(cancellationToken)
            : await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var settings = updater.GetAiStarterMessagesSettings();
            // A null Id means a new message, which gets a fresh GUID in the 32-hex-digit N format
            // and starts enabled. Otherwise the stored message is copied with only Title and
            // Instructions replaced, keeping its Id and Enabled flag; an unknown Id throws before
            // anything is set.
            var message = request.Id is null
                ? new AiUserStarterMessage(Guid.NewGuid().ToString("N"), title, instructions, Enabled: true)
                : (settings.FindUserMessage(request.Id)
                   ?? throw new InvalidOperationException($"Starter message '{request.Id}' not found."))
                  with
                  {
                      Title = title,
                      Instructions = instructions
                  };

            // Sets the merged settings on the updater and then commits; any exception earlier in
            // the try skips the commit.
            updater.SetAiStarterMessagesSettings(settings.WithUserMessage(message));
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            return Unit.Value;
        }
        finally
        {
            // Runs on success and on failure, including the not-found case, so the updater is
            // released either way.
            updater?.Dispose();
        }
    }
}
