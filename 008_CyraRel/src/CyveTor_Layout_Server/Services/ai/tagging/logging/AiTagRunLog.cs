using System.Reflection;
using System.Security.Cryptography;
using System.Text;

using Oblatix.CyveTor.Server.Ai.Tagging.Logging.Documents;
using Oblatix.CyveTor.Server.Ai.Tagging.Prompt;
using Oblatix.CyveTor.Shared.Ai.Tagging;

using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Logging;

/// <summary>
/// Accumulates the audit record of one tagging run: the compact prompt summary, per-call material
/// and the post processing results, sealed into a run document and an input document.
/// </summary>
public class AiTagRunLog
{
    /// <summary>
    /// Read once per process; null when the assembly carries no informational version attribute,
    /// and the run document then records null.
    /// </summary>
    private static readonly string ServerVersion =
        typeof(AiTagRunLog).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

    private readonly TimeProvider _timeProvider;
    private readonly AiTagReviewSettings _review;
    private readonly List<AiTagRunCall> _calls = [];
    private readonly List<AiTagRunInputCall> _inputCalls = [];
    private string _provider;
    private string _model;
    private AiTagRunPromptSummary _prompt;
    private AiTagRunInputPrompt _inputPrompt;
    private AiTagRunSuggestion[] _clipped;
    private AiTagRunSuggestion[] _final;

    public string RunId { get; }
    public int UserId { get; }
    public DateOnly Day { get; }
    public DateTime StartedUtcTime { get; }

    public AiTagRunLog(int userId, DateOnly day, AiTagReviewSettings review, TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
        _review = review;
        // The "N" format gives 32 hex digits with no hyphens.
        RunId = Guid.NewGuid().ToString("N");
        UserId = userId;
        Day = day;
        StartedUtcTime = timeProvider.GetUtcNow().UtcDateTime;
    }

    /// <summary>
    /// Records the provider, model and compact run shape, and stores the input prompt that was
    /// about to be sent.
    /// </summary>
    public void LogPrompt(AiTagPromptData prompt, IChatClient chatClient)
    {
        // Clients that expose no metadata leave provider and model null in the run document rather
        // than failing the run.
        var info = chatClient.GetService<ChatClientMetadata>();
        _provider = info?.ProviderName;
        _model = info?.DefaultModelId;
        _prompt = new AiTagRunPromptSummary(
            Blocks: prompt.Blocks.Count,
            Gaps: prompt.Gaps?.Count ?? 0,
            Continuations: prompt.Continuations?.Count ?? 0,
            ActiveSeconds: (long)prompt.ActiveIntervals.Sum(a => (a.End - a.Start).TotalSeconds),
            Language: prompt.Language);
        _inputPrompt = AiTagRunInputPrompt.Create(prompt);
    }

    /// <summary>Records one model call: hash and sizes in the run document, the prompts and response text in the input document.</summary>
    public void LogCall(int pass, string systemPrompt, string userPrompt, AgentResponse response,
        TimeSpan duration, string parseError, ParsedSuggestion[] suggestions)
    {
        // The run document keeps only a hash of the system prompt and the user prompt's length;
        // the full texts go to the input document. Token counts stay null when the response
        // reports no usage.
        _calls.Add(new AiTagRunCall(
            Pass: pass,
            SystemPromptHash: Hash(systemPrompt),
            UserPromptLength: userPrompt.Length,
            InputTokens: response.Usage?.InputTokenCount,
            OutputTokens: response.Usage?.OutputTokenCount,
            DurationMs: (long)duration.TotalMilliseconds,
            ParseError: parseError,
            Suggestions: CreateSuggestions(suggestions)));
        _inputCalls.Add(new AiTagRunInputCall(pass, systemPrompt, userPrompt, response.Text));
    }

    /// <summary>The parsed suggestions before the per-display-day clip.</summary>
    public void LogClipped(ParsedSuggestion[] suggestions)
    {
        // Each call replaces the earlier value; if it is never called, the run document carries
        // null.
        _clipped = CreateSuggestions(suggestions);
    }

    /// <summary>The suggestions actually inserted (after review rules).</summary>
    public void LogFinal(ParsedSuggestion[] suggestions)
    {
        // Each call replaces the earlier value; if it is never called, the run document carries
        // null.
        _final = CreateSuggestions(suggestions);
    }

    /// <summary>Seals the accumulated data as the run document: status follows the exception.</summary>
    public AiTagRunDocument CreateRunDocument(Exception exception, bool canceled)
    {
        // Null is matched first, so any exception means not succeeded. A cancellation exception
        // counts as Canceled only when the caller confirms the cancel; otherwise it is Failed.
        var status = exception switch
        {
            null => AiTagRunStatus.Succeeded,
            OperationCanceledException when canceled => AiTagRunStatus.Canceled,
            _ => AiTagRunStatus.Failed,
        };

        return new AiTagRunDocument(
            RunId: RunId,
            UserId,
            Day,
            StartedUtcTime: StartedUtcTime,
            EndedUtcTime: _timeProvider.GetUtcNow().UtcDateTime,
            Status: status,
            Error: exception?.Message,
            ServerVersion: ServerVersion,
            Provider: _provider,
            Model: _model,
            ReviewEnabled: _review.Enabled,
            AutoAcceptAfterDays: _review.AutoAcceptAfterDays,
            Prompt: _prompt,
            Calls: _calls.ToArray(),
            ClippedSuggestions: _clipped,
            FinalSuggestions: _final);
    }

    /// <summary>The input prompt document: what was about to be sent, plain text.</summary>
    public AiTagRunInputDocument CreateInputDocument()
    {
        return new AiTagRunInputDocument(RunId, UserId, Day, _inputPrompt, _inputCalls.ToArray());
    }

    private static AiTagRunSuggestion[] CreateSuggestions(ParsedSuggestion[] suggestions)
    {
        return suggestions.Select(c => new AiTagRunSuggestion(
            c.Start,
            c.End,
            c.SuggestedTag.TagCombination,
            c.Note,
            c.Confidence,
            c.Flagged,
            c.IsGap,
            c.FromPass2)).ToArray();
    }

    /// <summary>
    /// Keeps the first 16 of the 64 hex digits, which is 64 bits of the SHA-256 digest. That is
    /// enough to tell system prompt versions apart without storing their text.
    /// </summary>
    private static string Hash(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];
}
