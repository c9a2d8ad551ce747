using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Notifications;

/// <summary>
/// Manages the cancellation of long-running tasks.
/// </summary>
public class LongRunningTaskCancellationManager
{
	private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
	private readonly Lock _syncRoot = new Lock();

	/// <summary>
	/// Create an unique instance per key
	/// </summary>
	/// <param name="runnerCancellationToken">Cancellation of the lifetime of the parent runner</param>
	/// <exception cref="CancellationTokenAlreadExistsException"></exception>
	public CancellationToken CreateCancellationToken(string key, CancellationToken runnerCancellationToken)
	{
		using (_syncRoot.EnterScope())
		{
			// A key can be registered only once at a time. The runner turns this exception into
			// TaskAlreadyRunningException.
			if (_entries.ContainsKey(key))
			{
				throw new CancellationTokenAlreadExistsException($"Cancellation token '{key}' already exists");
			}

			// The source is linked, so stopping the runner also cancels every keyed task.
			CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(runnerCancellationToken);
			_entries.Add(key, new Entry(cancellationTokenSource));
			return cancellationTokenSource.Token;
		}
	}

	public void RemoveCancellationToken(string key)
	{
		using (_syncRoot.EnterScope())
		{
			if (_entries.Remove(key, out var entry))
			{
				// Since this method is used when a task completes, we need to dispose the CancellationTokenSource to prevent resource leaks.
				entry.Source.Dispose();
			}
		}
	}

	public void TaskStarted(string key, Task task)
	{
		using (_syncRoot.EnterScope())
		{
			// If the key was already cancelled and removed, the task is not recorded.
			if (_entries.TryGetValue(key, out var entry))
			{
				if (entry.Task != null)
				{
					throw new System.InvalidOperationException($"Task '{key}' already started");
				}

				entry.Task = task;
			}
		}
	}

	public void TaskCompleted(string key, CancellationToken cancellationToken)
	{
		using (_syncRoot.EnterScope())
		{
			if (_entries.TryGetValue(key, out var entry))
			{
				if (entry.Source.Token != cancellationToken)
				{
					// another task has already started, so we don't want to remove the token
					return;
				}

				// This re-enters _syncRoot on the same thread, which Lock allows.
				RemoveCancellationToken(key);
			}
		}
	}

	public async Task CancelTaskAsync(string key)
	{
		Task task;
		using (_syncRoot.EnterScope())
		{
			// The entry is removed under the lock, so the key is free at once and a new task with
			// the same key can start before the cancelled one finishes.
			if (_entries.Remove(key, out var entry))
			{
				entry.Source.Cancel();
				entry.Source.Dispose();
				task = entry.Task;
			}
			else
			{
				return;
			}
		}

		if (task != null)
		{
			// WhenAny over one task waits for it to end without rethrowing its exception or
			// cancellation.
			await Task.WhenAny(task).ConfigureAwait(false);
		}
	}

	private sealed class Entry
	{
		public Entry(CancellationTokenSource source)
		{
			Source = source;
		}

		public CancellationTokenSource Source { get; }
		public Task Task { get; set; }
	}
}
