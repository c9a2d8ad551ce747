using OpenAI;
using System.ClientModel;
using System.ClientModel.Primitives;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Ai;
using Oblatix.CyveTor.Shared.Ai.Chat;
using Oblatix.CyveTor.Shared.Ai.Chat.Providers.OpenAiCompatible;
using Oblatix.CyveTor.Shared.Ai.Chat.Diagnostics;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.Connection;

public class TestAiConnectionRequestHandler(
    IHttpClientFactory httpClientFactory,
    TimeProvider timeProvider,
    IUserAccessor userAccessor,
    ChatUsageLimits usageLimits,
    AiUsageRecorder usageRecorder,
    AiChatClientFactory chatClientFactory,
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    ILogger<TestAiConnectionRequestHandler> logger)
    : IRequestHandler<TestAiConnectionRequest, TestAiConnectionResponse>
{
    public const string DailyLimitReachedErrorCode = "AiConnection/DailyLimitReached";

    /// <summary>The generous bound for one test.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private const string Prompt = "Reply with OK.";

    /// <summary>The chat always declares tools; an endpoint that falls over only for those says so in its error text.</summary>
    private static readonly AITool ConnectionTestTool = AIFunctionFactory.CreateDeclaration(
        "connection_test", "Not needed for the reply; it is here because the chat always sends tools.",
        JsonElement.Parse("{ \"type\": \"object\", \"properties\": {} }"));

    public async Task<TestAiConnectionResponse> Handle(TestAiConnectionRequest request,
        CancellationToken cancellationToken)
    {
        // Authorization is checked before anything else, including whether AI is hidden.
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.Use);

        if (chatClientFactory.IsHidden())
        {
            throw new OperationValidationException("AI is hidden");
        }

        // Validation runs before the limit check, so a malformed form gets its field message even
        // when the daily limit is reached.
        var configuration = Validate(request);

        // An endpoint that bills the key's spending limit would spend the limit away on this button.
        int userId = userAccessor.User.UserId;
        await usageLimits.AssertDailyLimitNotReachedAsync(userId, DailyLimitReachedErrorCode, cancellationToken).ConfigureAwait(false);

        TestAiConnectionResponse response = await TestAsync(configuration, userId, cancellationToken).ConfigureAwait(false);

        // Only failures are logged; the person sees the same error in the response.
        if (response.Error != null)
        {
            logger.LogWarning("AI connection test failed ({Error}): {ErrorText}", response.Error, response.ErrorText);
        }

        return response;
    }

    /// <summary>
    /// A declared dialog can't be an empty draft, and a form passes blank fields along as blanks, so the required fields are absent rather than empty.
    /// </summary>
    private static AiConfiguration Validate(TestAiConnectionRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Endpoint))
        {
            throw new ArgumentValidationException("The provider URL is required.");
        }

        if (string.IsNullOrWhiteSpace(request.Model))
        {
            throw new ArgumentValidationException("The model is required.");
        }

        if (string.IsNullOrWhiteSpace(request.ApiKey))
        {
            throw new ArgumentValidationException("The API key is required.");
        }

        // Trimmed before parsing, so spaces pasted around the URL neither fail the check nor end
        // up in the configuration.
        string endpoint = request.Endpoint.Trim();

        // A relative entry or another scheme such as ftp is rejected.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new ArgumentValidationException("The provider URL must be an absolute http or https URL.");
        }

        // The host keeps the URL as typed; only the question about what the URL points at is the configuration's.
        return new AiConfiguration(
            endpoint, request.ApiKey.Trim(), request.Model.Trim(), request.ReasoningEffort?.ToReasoningEffort().ToSettingValue());
    }

    /// <summary>
    /// The configuration's client rather than OpenAIClient, so a host that keeps a compatible request's parts where the spec doesn't say, keeps them on this URL as well.
    /// </summary>
    private async Task<TestAiConnectionResponse> TestAsync(
        AiConfiguration configuration, int userId, CancellationToken cancellationToken)
    {
        // The caller's token and the 30-second timeout both cancel the request; the source is
        // disposed when the test ends.
        using (LinkedCancellationTokenSourceWithTimeout cancellationTokenSource = cancellationToken.CreateLinkedCancellationTokenSourceWithTimeout(Timeout, timeProvider))
        {
            // With no retries, one click makes exactly one request, and a failure shows within the
            // bound rather than after retrying.
            try
            {
                using HttpClient httpClient = httpClientFactory.CreateClient();

                using IChatClient chatClient = OpenAiCompatibleChatClientFactory.CreateChatClient(configuration,
                    new OpenAIClientOptions { Transport = new HttpClientPipelineTransport(httpClient), RetryPolicy = new ClientRetryPolicy(maxRetries: 0) });

                ChatResponse response = await chatClient.GetResponseAsync(Prompt, new ChatOptions
                {
                    Tools = new List<AITool> { ConnectionTestTool }
                }, cancellationTokenSource.Token).ConfigureAwait(false);

                // Usage is recorded only after an answer; every failure path returns before this
                // line.
                await usageRecorder.RecordAsync(userId, chatClient, response.Usage).ConfigureAwait(false);

                // A null error and error text mean the test passed.
                return new TestAiConnectionResponse(null, null);
            }
            catch (ClientResultException exception) when (exception.Status == 0)
            {
                // Status 0 is no answer at all; everything else is the answer being there but wrong.
                return new TestAiConnectionResponse("unreachable", exception.Message);
            }
            catch (ClientResultException exception)
            {
                // For example, a 401 response gives "unauthorized" with the text "401: …".
                return new TestAiConnectionResponse(Classify(exception.Status), DescribeAnswer(exception));
            }
            catch (JsonException)
            {
                // A 200 OK without a chat completion answer means this is no endpoint for the agent.
                return new TestAiConnectionResponse("failed", "The answer at the provider URL is not a chat completion.");
            }
            catch (OperationCanceledException) when (cancellationTokenSource.TimeoutToken.IsCancellationRequested)
            {
                // Only the timeout becomes an answer; a cancellation by the caller isn't caught
                // here and propagates.
                return new TestAiConnectionResponse("unreachable", $"No answer within {Timeout.TotalSeconds:0} seconds.");
            }
        }
    }

    /// <summary>401/403 are key problems, 404 is a URL problem; anything else names no better reason.</summary>
    private static string Classify(int status)
    {
        return status switch
        {
            (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.Forbidden => "unauthorized",
            (int)HttpStatusCode.NotFound => "notFound",
            _ => "failed"
        };
    }

    private static string DescribeAnswer(ClientResultException exception)
    {
        // Only reached for a nonzero status, which came with a response, so the raw response is
        // there.
        PipelineResponse response = exception.GetRawResponse().MustNotBeNull();

        string? message = TryReadErrorMessage(response.Content);

        if (message != null)
        {
            // For example "401: Incorrect API key provided".
            return $"{response.Status}: {message}";
        }

        if (!string.IsNullOrEmpty(response.ReasonPhrase))
        {
            // For example "404 (Not Found)" when the body holds no readable message.
            return $"{response.Status} ({response.ReasonPhrase})";
        }

        // Just the number, for example "502", when neither the body nor the reason phrase says
        // more.
        return response.Status.ToString();
    }

    /// <summary>On an endpoint without the connection, "HTTP 404 Not Found (no body)" tells the person nothing; what the endpoint says about itself does.</summary>
    private static string? TryReadErrorMessage(BinaryData content)
    {
        try
        {
            using var document = JsonDocument.Parse(content.ToMemory());
            JsonElement root = document.RootElement;

            // An array or scalar body names no message.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Three shapes are read: {"error":{"message":"…"}}, {"error":"…"} and a top-level
            // {"message":"…"}.
            if (!root.TryGetProperty("error", out JsonElement error))
            {
                return GetString(root, "message");
            }

            return error.ValueKind switch
            {
                JsonValueKind.Object => GetString(error, "message"),
                JsonValueKind.String => error.GetString(),
                _ => null
            };
        }
        catch (JsonException)
        {
            // A body that isn't JSON, such as an HTML error page, falls back to the status line.
            return null;
        }
    }

    private static string? GetString(JsonElement element, string propertyName)
    {
        // A message that isn't a string, for example a number or an object, counts as absent.
        return element.TryGetProperty(propertyName, out JsonElement property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }
}
