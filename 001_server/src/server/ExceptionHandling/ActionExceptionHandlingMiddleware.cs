/*
 * Wraps the rest of the request pipeline and turns known exceptions into error responses. A
 * cancellation that matches the request's abort token is only logged, and no response is written.
 * Other exceptions are handled only while the response has not started. They are first unwrapped
 * from reflection wrappers, then mapped to a status code with either a JSON error code or a
 * plain-text message. Unknown exception types are rethrown unchanged.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Security;
using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.ExceptionHandling;

public class ActionExceptionHandlingMiddleware
{
	private readonly RequestDelegate _next;
	private readonly ILogger<ActionExceptionHandlingMiddleware> _logger;

	public ActionExceptionHandlingMiddleware(RequestDelegate next, ILogger<ActionExceptionHandlingMiddleware> logger)
	{
		_next = next;
		_logger = logger;
	}

	public async Task Invoke(HttpContext context)
	{
		try
		{
			await _next(context);
		}
		catch (OperationCanceledException exception) when (exception.CancellationToken == context.RequestAborted)
		{
			// Request was aborted and remote client is ignoring the response, no reason to return
			// a response.

			_logger.LogInformation("Request canceled: {method} {path}", context.Request.Method, context.Request.Path);
		}
		catch (Exception exception) when (!context.Response.HasStarted)
		{
			// Set only for ErrorCodeException, so the log line can carry the error code.
			string? errorCodeText = null;

			// For example, a NotFoundException wrapped twice in TargetInvocationException becomes
			// a 404 instead of being rethrown.
			Exception exceptionToProcess = FindActualException(exception);

			switch (exceptionToProcess)
			{
				case ErrorCodeException errorCodeException:
					context.Response.StatusCode = errorCodeException switch
					{
						OperationValidationException => 403,
						ConcurrencyValidationException => 409,
						_ => 400
					};

					// Tests the outer exception's message, not the unwrapped one. When it is
					// empty, only the status code is set and no body is written.
					if (!string.IsNullOrEmpty(exception.Message))
					{
						// The body carries only the error code; the exception message is not sent.
						await context.WriteResultAsync(new ObjectResult(new ErrorResponse(errorCodeException.ErrorCode)));
					}

					errorCodeText = " (" + errorCodeException.ErrorCode + ")";
					break;
				case SecurityException securityException:
					await WriteContentResultAsync(context, securityException.Message, 403);
					break;
				case ValidationException validationException:
					await WriteContentResultAsync(context, validationException.Message, 400);
					break;
				case NotFoundException notFoundException:
					await WriteContentResultAsync(context, notFoundException.Message, 404);
					break;
				case ConcurrencyException concurrencyException:
					await WriteContentResultAsync(context, concurrencyException.Message, 409);
					break;
				default:
					// Rethrows the original outer exception, stack intact, and skips the log line
					// below.
					throw;
			}

			// Logs the outer exception's type name, which may be the reflection wrapper rather
			// than the unwrapped type.
			_logger.LogInformation("Error status {statustCode} response returned for exception '{exceptionName}'{errorCodeText}: {exceptionMessage}", context.Response.StatusCode, exception.GetType().Name, errorCodeText, exception.Message);
		}
	}

	/// <summary>
	/// Follows InnerException while it is a TargetInvocationException. If the chain ends in null,
	/// the loop stops and the original exception is returned, which then falls to the rethrow case.
	/// </summary>
	private Exception FindActualException(Exception exception)
	{
		Exception actualException = exception;

		while (actualException is TargetInvocationException)
			actualException = actualException.InnerException;

		return actualException ?? exception;
	}

	/// <summary>
	/// Writes the message as text/plain with the given status code.
	/// </summary>
	private Task WriteContentResultAsync(HttpContext context, string message, int statusCode)
	{
		return context.WriteResultAsync(new ContentResult
		{
			Content = message,
			ContentType = "text/plain",
			StatusCode = statusCode
		});
	}
}

/// <summary>
/// Serialized through ObjectResult, so the body holds only the ErrorCode property.
/// </summary>
public class ErrorResponse
{
	public string ErrorCode { get; }

	public ErrorResponse(string errorCode)
	{
		ErrorCode = errorCode;
	}
}
