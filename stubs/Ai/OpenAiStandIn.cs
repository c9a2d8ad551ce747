// Stand-in for an OpenAI-compatible chat completions endpoint (POST {endpoint}/chat/completions, as OpenAI, Azure
// OpenAI in OpenAI mode or Ollama serve it), for tests. It checks the API key (bearer token) and the model, keeps the
// prompts it receives, and answers from them: an AI tagging prompt gets, for each block (B1, G1 …) or interval (S1 …)
// of the day, the tag of the prompt's TAGS list whose words occur most in the block's activity (else the list's first
// tag; with no list, the block's application), as the JSON lines the server parses; "Reply with X." gets X.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CyraRel.Tests.Stubs.Ai;

/// <summary>
/// One OpenAI-compatible endpoint on 127.0.0.1 with one API key and one model.
/// </summary>
public sealed partial class OpenAiStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    public OpenAiStandIn(string apiKey, string model)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        _app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
        {
            if (request.Headers.Authorization.ToString() != "Bearer " + apiKey)
            {
                return Error(StatusCodes.Status401Unauthorized, "invalid_api_key", "Incorrect API key provided.");
            }

            using var body = await JsonDocument.ParseAsync(request.Body);
            if (body.RootElement.GetProperty("model").GetString() != model)
            {
                return Error(StatusCodes.Status404NotFound, "model_not_found", "The model does not exist.");
            }

            var messages = body.RootElement.GetProperty("messages").EnumerateArray()
                .Select(m => (Role: m.GetProperty("role").GetString(), Text: TextOf(m.GetProperty("content")))).ToArray();
            var prompt = messages.Last(m => m.Role == "user").Text;
            Prompts.Enqueue(prompt);
            var answer = Answer(prompt);
            var promptTokens = messages.Sum(m => m.Text.Length) / 4;
            return Results.Json(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
                usage = new { prompt_tokens = promptTokens, completion_tokens = answer.Length / 4, total_tokens = promptTokens + answer.Length / 4 }
            });
        });
        _app.StartAsync().GetAwaiter().GetResult();
        Endpoint = _app.Urls.Single() + "/v1";
    }

    /// <summary>
    /// The endpoint to configure (its chat completions are at <c>{Endpoint}/chat/completions</c>).
    /// </summary>
    public string Endpoint { get; }

    /// <summary>
    /// The user prompts received, oldest first.
    /// </summary>
    public ConcurrentQueue<string> Prompts { get; } = new();

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { message, type = "invalid_request_error", code } }, statusCode: status);

    private static string TextOf(JsonElement content) => content.ValueKind == JsonValueKind.String
        ? content.GetString()!
        : string.Concat(content.EnumerateArray().Select(part => part.TryGetProperty("text", out var text) ? text.GetString() : null));

    private static string Answer(string prompt)
    {
        var lines = prompt.Split('\n');
        var tags = lines.Select(l => TagLine().Match(l)).Where(m => m.Success).Select(m => (Id: m.Groups[1].Value, Text: m.Groups[2].Value)).ToArray();
        var blocks = new List<(string Id, string Label, string Text)>();
        foreach (var line in lines)
        {
            if (BlockLine().Match(line) is { Success: true } block)
            {
                blocks.Add((block.Groups[1].Value, block.Groups[2].Value.Split(" | ")[0].Trim(), line));
            }
            else if (blocks.Count > 0 && line.StartsWith(' '))
            {
                blocks[^1] = blocks[^1] with { Text = blocks[^1].Text + "\n" + line };
            }
        }

        if (blocks.Count == 0)
        {
            return ReplyWith().Match(prompt) is { Success: true } reply ? reply.Groups[1].Value : "";
        }

        return string.Join('\n', blocks.Select(block =>
        {
            var best = tags.OrderByDescending(t => Words().Matches(t.Text).Count(w => block.Text.Contains(w.Value, StringComparison.OrdinalIgnoreCase)))
                .Select(t => t.Id).FirstOrDefault() ?? block.Label;
            var span = block.Id.StartsWith('S')
                ? new Dictionary<string, string> { ["interval"] = block.Id }
                : new Dictionary<string, string> { ["from"] = block.Id, ["to"] = block.Id };
            span["tag"] = best;
            span["note"] = block.Label;
            span["conf"] = "high";
            return JsonSerializer.Serialize(span);
        }));
    }

    /// <summary>A line of the TAGS list: "T1 Acme, Website", "A2 Acme | fixed".</summary>
    [GeneratedRegex(@"^([TA]\d+) (.+)$")]
    private static partial Regex TagLine();

    /// <summary>A block's first line: "B1 09:00 30m Word | Office"; further lines of the block are indented.</summary>
    [GeneratedRegex(@"^([BGS]\d+) \S+ (?:\S+ )?(.*)$")]
    private static partial Regex BlockLine();

    [GeneratedRegex(@"\w{3,}")]
    private static partial Regex Words();

    [GeneratedRegex(@"Reply with (.+?)\.?$", RegexOptions.Multiline)]
    private static partial Regex ReplyWith();
}
