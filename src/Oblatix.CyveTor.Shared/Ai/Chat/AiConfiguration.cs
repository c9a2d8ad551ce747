using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.Ai.Chat;

/// <summary>
/// The connection to an OpenAI-compatible chat completions endpoint: its URL, API key, model and reasoning effort
/// (a <see cref="Microsoft.Extensions.AI.ReasoningEffort"/> setting value; null for the model's default).
/// </summary>
public record AiConfiguration(string? Endpoint, string? ApiKey, string? Model, string? ReasoningEffort)
{
    /// <summary>Whether the endpoint, API key and model are all set.</summary>
    [JsonIgnore]
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(Endpoint) && !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(Model);
}
