using System.ClientModel;
using System.ClientModel.Primitives;
using System.Net;
using System.Text.Json;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Ai;
using Oblatix.CyveTor.Shared.Ai.Chat;
using Oblatix.CyveTor.Shared.Ai.Chat.Diagnostics;
using Oblatix.CyveTor.Shared.Ai.Chat.Providers.OpenAiCompatible;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using OpenAI;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.Connection;

public class TestAiConnectionRequestHandler : IRequestHandler<TestAiConnectionRequest, TestAiConnectionResponse>
{
    /// <summary>
    /// Error code returned when the user has reached its daily chat usage limit.
    /// </summary>
    public const string DailyLimitReachedErrorCode = "AiConnection/DailyLimitReached";

    /// <summary>
    /// How long the provider gets to answer before the connection counts as unreachable.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The cheapest prompt that still proves the endpoint speaks chat completions.
    /// </summary>
    private const string Prompt = "Reply with OK.";

    /// <summary>
    /// A tool declaration, because the chat always sends tools, so the test makes the
    /// request the real requests will make. No tool result is sent back to it.
    /// </summary>
    private static readonly AITool ConnectionTestTool = AIFunctionFactory.CreateDeclaration(
        "connection_test",
        "Not needed for the reply; it is here because the chat always sends tools.",
        JsonElement.Parse(
            """{ "type": "object", "properties": {} }"""));

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly TimeProvider _timeProvider;
    private readonly IUserAccessor _userAccessor;
    private readonly ChatUsageLimits _usageLimits;
    private readonly AiUsageRecorder _usageRecorder;
    private readonly AiChatClientFactory _chatClientFactory;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly ILogger<TestAiConnectionRequestHandler> _logger;

    public TestAiConnectionRequestHandler(IHttpClientFactory httpClientFactory, TimeProvider timeProvider, IUserAccessor userAccessor, ChatUsageLimits usageLimits, AiUsageRecorder usageRecorder, AiChatClientFactory chatClientFactory, IAuthorizationTokenAccessor authorizationTokenAccessor, ILogger<TestAiConnectionRequestHandler> logger)
    {
        _httpClientFactory = httpClientFactory;
        _timeProvider = timeProvider;
        _userAccessor = userAccessor;
        _usageLimits = usageLimits;
        _usageRecorder = usageRecorder;
        _chatClientFactory = chatClientFactory;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _logger = logger;
    }

    public async Task<TestAiConnectionResponse> Handle(TestAiConnectionRequest request, CancellationToken cancellationToken)
    {
        // Authorization is checked before any validation or provider call.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.TestAiConnection);

        // Nothing is sent to a provider when AI is hidden.
        if (_chatClientFactory.IsHidden())
        {
            throw new OperationValidationException("AI is hidden");
        }

        var configuration = Validate(request);
        var userId = _userAccessor.User.UserId;

        // Every test is a real request against the provider, so it counts against the limit.
        await _usageLimits.AssertDailyLimitNotReachedAsync(userId, DailyLimitReachedErrorCode, cancellationToken).ConfigureAwait(false);

        var response = await TestAsync(configuration, userId, cancellationToken).ConfigureAwait(false);

        // Failures are logged but still returned as a normal response, not thrown.
        if (response.Error is not null)
        {
            _logger.LogWarning("AI connection test failed ({Error}): {ErrorText}", response.Error, response.ErrorText);
        }

        return response;
    }

    /// <summary>
    /// Rejects missing or blank fields and any non-http(s) endpoint before a request is made.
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

        // The endpoint gets typed by hand, so we insist on a full URL. "api.openai.com" would
        // otherwise reach the provider as a relative address and fail in a confusing way.
        var endpoint = request.Endpoint.Trim();
        // Schemes other than http and https, such as ftp, are rejected even when the URL is
        // absolute.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new ArgumentValidationException("The provider URL must be an absolute http or https URL.");
        }

        // All values are trimmed; the reasoning effort stays null when the request gives none.
        return new AiConfiguration(
            endpoint,
            request.ApiKey.Trim(),
            request.Model.Trim(),
            request.ReasoningEffort?.ToReasoningEffort().ToSettingValue());
    }

    /// <summary>
    /// Sends one real request and says what came back.
    /// </summary>
    private async Task<TestAiConnectionResponse> TestAsync(AiConfiguration configuration, int userId, CancellationToken cancellationToken)
    {
        // Cancels when the caller cancels or after Timeout, whichever comes first.
        using var timeoutCancellation = cancellationToken.CreateLinkedCancellationTokenSourceWithTimeout(Timeout, _timeProvider);

        try
        {
            using var httpClient = _httpClientFactory.CreateClient();

            // The retries of the client would run inside our timeout and make a slow answer
            // look like a failure, so the client gets no retries.
            using var chatClient = OpenAiCompatibleChatClientFactory.CreateChatClient(configuration, new OpenAIClientOptions { Transport = new HttpClientPipelineTransport(httpClient), RetryPolicy = new ClientRetryPolicy(maxRetries: 0) });

            // A real request with what the chat sends, so the provider sees the request it will
            // receive. Afterwards the usage is recorded like of any other call, so the limit of
            // a user counts the tests it made too.
            var response = await chatClient.GetResponseAsync(Prompt, new ChatOptions { Tools = [ConnectionTestTool] }, timeoutCancellation.Token).ConfigureAwait(false);
            // Only reached after a successful answer, so failed tests are not recorded as usage.
            await _usageRecorder.RecordAsync(userId, chatClient, response.Usage).ConfigureAwait(false);

            // Both values null signal success.
            return new TestAiConnectionResponse(null, null);
        }
        catch (ClientResultException e) when (e.Status == 0)
        {
            // ClientResultException reports status 0 when no HTTP response arrived at all, so the
            // provider was never reached.
            return new TestAiConnectionResponse("unreachable", e.Message);
        }
        catch (ClientResultException e)
        {
            return new TestAiConnectionResponse(Classify(e.Status), DescribeAnswer(e));
        }
        catch (JsonException)
        {
            // Something answered, but the body did not parse as a chat completion, for example a
            // web page at a wrong URL.
            return new TestAiConnectionResponse("failed", "The answer at the provider URL is not a chat completion.");
        }
        catch (OperationCanceledException) when (timeoutCancellation.TimeoutToken.IsCancellationRequested)
        {
            // Only the expiry of our own timeout becomes a result; a cancellation by the caller is
            // not caught here and propagates.
            return new TestAiConnectionResponse("unreachable", $"No answer within {Timeout.TotalSeconds:0} seconds.");
        }
    }

    private static string Classify(int status)
    {
        // 401 and 403 both mean the key was refused; every other status, such as 429 or 500,
        // counts as "failed".
        return status switch
        {
            (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.Forbidden => "unauthorized",
            (int)HttpStatusCode.NotFound => "notFound",

            _ => "failed"
        };
    }

    /// <summary>
    /// The status code and, when the provider explains itself in JSON, why.
    /// </summary>
    private static string DescribeAnswer(ClientResultException exception)
    {
        // Status 0 was handled by the earlier catch, so here the exception carries the answer of
        // the provider.
        var response = exception.GetRawResponse().MustNotBeNull();

        var reason = TryReadErrorMessage(response.Content);
        if (reason is not null)
        {
            // An answer of 401 with the message "x" becomes "401: x".
            return $"{response.Status}: {reason}";
        }

        // With no readable message, 404 becomes "404 (Not Found)", or just "404" without a reason
        // phrase.
        return string.IsNullOrEmpty(response.ReasonPhrase)
            ? response.Status.ToString()
            : $"{response.Status} ({response.ReasonPhrase})";
    }

    /// <summary>
    /// The message of an answer in the OpenAI error format:
    /// <c>{ "error": { "message": ..., "type": ..., "code": ... } }</c>.
    /// </summary>
    private static string? TryReadErrorMessage(BinaryData data)
    {
        try
        {
            using var document = JsonDocument.Parse(data.ToMemory());
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
            {
                return null;
            }

            // Some providers put the message at the top level instead of inside "error".
            if (!root.TryGetProperty("error", out var error))
            {
                return GetString(root, "message");
            }

            // "error" may be an object holding the message or the message itself as a plain
            // string.
            return error.ValueKind switch
            {
                JsonValueKind.Object => GetString(error, "message"),
                JsonValueKind.String => error.GetString(),

                _ => null
            };
        }
        catch (JsonException)
        {
            // A body that is not JSON is no error here; the caller falls back to the status code.
            return null;
        }
    }

    private static string? GetString(JsonElement element, string propertyName)
    {
        // A missing property and a non-string value both give null.
        return element.TryGetProperty(propertyName, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
