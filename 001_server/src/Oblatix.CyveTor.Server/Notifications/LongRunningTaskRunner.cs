/*
 * Runs background work while showing a notification for its progress and its outcome. RunAsync
 * checks that the runner is not stopped, picks a cancellation token (the runner-wide one, or a
 * per-key token from LongRunningTaskCancellationManager linked to it), starts RunCoreAsync and
 * tracks the task until it ends. RunCoreAsync posts the in-progress notification, runs the work,
 * then posts a success, canceled or error notification. StopAsync cancels the runner token and
 * waits for tracked tasks, after which RunAsync throws until ContinueAsync installs a fresh token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Notifications;

public class LongRunningTaskRunner
{
	private readonly LongRunningTaskCancellationManager _cancellationManager;
	private readonly NotificationService _notificationService;
	private readonly ILogger<LongRunningTaskRunner> _logger;

	private const int MaxErrorDetailsLength = 5000;

	/// <summary>
	/// _syncRoot guards _runningTasks and _cancellationTokenSource; _startStopLock is async so
	/// StopAsync can keep holding it while it awaits running tasks.
	/// </summary>
	private readonly Lock _syncRoot = new Lock();
	private readonly AsyncLock _startStopLock = new AsyncLock();

	private readonly HashSet<Task> _runningTasks = new HashSet<Task>();
	/// <summary>
	/// Null means stopped, and in that state RunAsync refuses new work.
	/// </summary>
	private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

	public LongRunningTaskRunner(
		LongRunningTaskCancellationManager cancellationManager,
		NotificationService notificationService,
		ILogger<LongRunningTaskRunner> logger)
	{
		_cancellationManager = cancellationManager;
		_notificationService = notificationService;
		_logger = logger;
	}

	public async Task StopAsync()
	{
		using var _ = Profiler.Task("LongRunningTaskRunner.StopAsync");
		using (await _startStopLock.LockAsync().ConfigureAwait(false))
		{
			Task[] tasksToWait;
			using (_syncRoot.EnterScope())
			{
				if (_cancellationTokenSource == null)
				{
					//already stopped
					return;
				}

				// Tasks that got a per-key token see this cancellation too, because those tokens
				// are linked to this source.
				_cancellationTokenSource.Cancel();
				_cancellationTokenSource = null;

				tasksToWait = _runningTasks.ToArray();
			}

			// Awaited outside _syncRoot because each task's removal continuation needs that lock.
			await Task.WhenAll(tasksToWait);
		}
	}

	public async Task ContinueAsync()
	{
		using var _ = Profiler.Task("LongRunningTaskRunner.ContinueAsync");
		using (await _startStopLock.LockAsync().ConfigureAwait(false))
		using (_syncRoot.EnterScope())
		{
			// When the runner is already running, the current token is kept.
			if (_cancellationTokenSource == null)
			{
				_cancellationTokenSource = new CancellationTokenSource();
			}
		}
	}

	/// <summary>
	/// Starts a long-running task and forgets it
	/// </summary>
	/// <param name="inProgressNotification">Notification to display while task is running. Notification key will be reused to cancel the task using notification UI</param>
	/// <param name="executeAsync">Task function</param>
	public void StartAndForget(CreateNotification inProgressNotification, Func<CancellationToken, Task> executeAsync)
		=> StartAndForget(singleInstanceKey: null, inProgressNotification, executeAsync);

	/// <summary>
	/// Starts a long-running task and forgets it
	/// </summary>
	/// <param name="singleInstanceKey">Key that uniquely identifies the task. Is used to prevent multiple instances of the task from running at the same time. If a task with the same key is already running, an exception is thrown.<br />If null, the task is not tracked.</param>
	/// <param name="inProgressNotification">Notification to display while task is running. Notification key will be reused to cancel the task using notification UI</param>
	/// <param name="executeAsync">Task function</param>
	/// <param name="successNotificationFactory">If defined, this notification is shown instead of default success notification</param>
	public void StartAndForget(
		string singleInstanceKey,
		CreateNotification inProgressNotification,
		Func<CancellationToken, Task> executeAsync,
		Func<CreateNotification, CreateNotification> successNotificationFactory = null)
	{
		// The returned task is dropped, so the outcome is reported only through notifications and
		// logs.
		RunAsync(singleInstanceKey, inProgressNotification, executeAsync, successNotificationFactory);
	}

	public Task<LongRunningTaskResult> RunAsync(
		string singleInstanceKey,
		CreateNotification inProgressNotification,
		Func<CancellationToken, Task> executeAsync,
		Func<CreateNotification, CreateNotification> successNotificationFactory = null,
		string canceledContentTranslationKey = null)
	{
		using (_syncRoot.EnterScope())
		{
			if (_cancellationTokenSource == null)
			{
				throw new InvalidOperationException("LongRunningTaskRunner is stopped");
			}

			CancellationToken cancellationToken;
			// With no key the task shares the runner token, and only StopAsync can cancel it.
			if (singleInstanceKey == null)
			{
				cancellationToken = _cancellationTokenSource.Token;
			}
			else
			{
				try
				{
					cancellationToken = _cancellationManager.CreateCancellationToken(
						singleInstanceKey,
						_cancellationTokenSource.Token);
				}
				catch (CancellationTokenAlreadExistsException ex)
				{
					// Starting a key that is already registered fails here, before any task or
					// notification exists.
					throw new TaskAlreadyRunningException($"Task '{singleInstanceKey}' already running", ex);
				}
			}

			var runningTask = RunCoreAsync(
				singleInstanceKey,
				inProgressNotification,
				executeAsync,
				successNotificationFactory,
				canceledContentTranslationKey,
				cancellationToken);
			if (singleInstanceKey != null)
			{
				// Recording the task lets the manager's CancelTaskAsync wait for it after
				// canceling.
				_cancellationManager.TaskStarted(singleInstanceKey, runningTask);
			}
			
			// Added before the continuation is attached, so a task that has already finished is
			// still removed afterwards.
			_runningTasks.Add(runningTask);
			runningTask.ContinueWith(
				t =>
				{
					using (_syncRoot.EnterScope())
					{
						_runningTasks.Remove(t);
					}
				},
				TaskContinuationOptions.ExecuteSynchronously);

			return runningTask;
		}
	}

	private async Task<LongRunningTaskResult> RunCoreAsync(
		string singleInstanceKey,
		CreateNotification inProgressNotification,
		Func<CancellationToken, Task> executeAsync,
		Func<CreateNotification, CreateNotification> successNotificationFactory,
		string canceledContentTranslationKey,
		CancellationToken cancellationToken)
	{
		await TaskHelper.ForceYielding().ConfigureAwait(false);

		using var _ = Profiler.Task("LongRunningTaskRunner.RunCoreAsync");
		var taskCompleted = false;
		try
		{
			// If this call throws, including on cancellation, the outer catch logs it and the
			// method returns Error, since taskCompleted is still false.
			await _notificationService.CreateAsync(inProgressNotification, cancellationToken);
			// Every final notification keeps the in-progress key, user and translation values;
			// only CancelKey is cleared and type and text change.
			var finalNotification = inProgressNotification with {CancelKey = null};
			try
			{
				await executeAsync(cancellationToken).ConfigureAwait(false);
				taskCompleted = true;
				var successNotification = finalNotification with {Type = NotificationType.Success};
				if (successNotificationFactory != null)
				{
					successNotification = successNotificationFactory(successNotification);
				}

				// CancellationToken.None lets the outcome be posted even while the runner is
				// stopping.
				await _notificationService.CreateAsync(successNotification, CancellationToken.None);
				return LongRunningTaskResult.Success;
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				// Reached only when this task's own token was canceled; an
				// OperationCanceledException with the token not canceled goes to the error branch.
				// The canceled text falls back to the in-progress content key.
				await _notificationService.CreateAsync(finalNotification with
				{
					Type = NotificationType.Canceled,
					ContentTranslationKey = canceledContentTranslationKey ?? inProgressNotification.ContentTranslationKey
				}, CancellationToken.None);
				return LongRunningTaskResult.Canceled;
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Error executing long-running task '{notification}'", inProgressNotification.Key);

				// The exception text is shortened with Truncate and MaxErrorDetailsLength before
				// it is put into the message URL, and the error content key falls back to the
				// in-progress one.
				await _notificationService.CreateAsync(finalNotification with
				{
					Type = NotificationType.Error,
					Url = ServerUrls.Message(e.ToString().Truncate(MaxErrorDetailsLength)),
					ContentTranslationKey = inProgressNotification.ErrorContentTranslationKey ?? inProgressNotification.ContentTranslationKey
				}, CancellationToken.None);

				return LongRunningTaskResult.Error;
			}
		}
		catch (Exception e)
		{
			// Reached when posting a notification fails; taskCompleted records whether the work
			// itself had finished.
			_logger.LogError(e, "Error creating notification for long-running task '{notification}'. Task completed: {taskCompleted}", inProgressNotification.Key, taskCompleted);
		}
		finally
		{
			if (singleInstanceKey != null)
			{
				// Passing the token lets the manager skip removal when the key now belongs to a
				// newer task holding a different token.
				_cancellationManager.TaskCompleted(singleInstanceKey, cancellationToken);
			}
		}

		// Reached only after the outer catch, keeping Success for work that finished even though
		// its notification failed.
		return taskCompleted ? LongRunningTaskResult.Success : LongRunningTaskResult.Error;
	}
}
