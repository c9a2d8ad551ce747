using System.ClientModel;
using Microsoft.Extensions.AI;
using OpenAI;

namespace Oblatix.CyveTor.Shared.Ai.Chat.Providers.OpenAiCompatible;

/// <summary>
/// Creates chat clients for an OpenAI-compatible chat completions endpoint (OpenAI, Azure OpenAI, Ollama in OpenAI
/// mode …): requests go to <c>{endpoint}/chat/completions</c> with the API key as bearer token.
/// </summary>
public static class OpenAiCompatibleChatClientFactory
{
    /// <summary>
    /// A chat client for the configuration's endpoint and model that asks for the configured reasoning effort, unless
    /// a request sets its own. <paramref name="options"/> supplies the transport and retry policy; its endpoint is set
    /// to the configuration's.
    /// </summary>
    public static IChatClient CreateChatClient(AiConfiguration configuration, OpenAIClientOptions? options = null)
    {
        if (!configuration.IsComplete)
        {
            throw new ArgumentException("The AI connection needs an endpoint, an API key and a model.", nameof(configuration));
        }

        options ??= new OpenAIClientOptions();
        options.Endpoint = new Uri(configuration.Endpoint!, UriKind.Absolute);

        IChatClient chatClient = new OpenAIClient(new ApiKeyCredential(configuration.ApiKey!), options)
            .GetChatClient(configuration.Model)
            .AsIChatClient();

        if (configuration.ReasoningEffort.FromSettingValue() is not { } effort)
        {
            return chatClient;
        }

        return chatClient.AsBuilder()
            .ConfigureOptions(chatOptions => chatOptions.Reasoning ??= new ReasoningOptions { Effort = effort })
            .Build();
    }
}
