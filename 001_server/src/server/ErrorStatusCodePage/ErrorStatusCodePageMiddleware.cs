namespace Oblatix.CyveTor.Server.ErrorStatusCodePage;

public class ErrorStatusCodePageMiddleware
{
	private readonly RequestDelegate _next;
	private readonly ILogger<ErrorStatusCodePageMiddleware> _logger;

	public ErrorStatusCodePageMiddleware(RequestDelegate next, ILogger<ErrorStatusCodePageMiddleware> logger)
	{
		_next = next;
		_logger = logger;
	}

	/// <summary>
	/// Runs after the rest of the pipeline, so it only fills error responses that nothing
	/// downstream wrote.
	/// </summary>
	public async Task Invoke(HttpContext context)
	{
		await _next(context);

		// Do nothing if a response body has already be created
		if (HasResponseStarted(context.Response))
			return;

		// Do nothing if the response code is not in the [400, 599] range
		if (!IsErrorStatusCode(context.Response))
			return;

		await context.Response.WriteAsync(ErrorStatusCodePageResources.Error);
	}

	/// <summary>
	/// A set length or content type counts as a chosen body, so the error page never overwrites it.
	/// </summary>
	private bool HasResponseStarted(HttpResponse response)
	{
		return response.HasStarted ||
			   response.ContentLength.HasValue ||
			   !string.IsNullOrEmpty(response.ContentType);
	}

	private bool IsErrorStatusCode(HttpResponse response)
	{
		return response.StatusCode >= 400 && response.StatusCode < 600;
	}
}
