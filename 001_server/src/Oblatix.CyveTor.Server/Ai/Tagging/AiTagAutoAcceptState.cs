using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Ai.Tagging;

// Remembers which (day, delay) a user's unreviewed drafts were already accepted automatically for, so the hourly
// catch-up sweep doesn't query their data again on every run until the next day's sweep is due.
public class AiTagAutoAcceptState : ICacheThings
{
	private readonly Lock _syncRoot = new();
	private readonly Dictionary<int, SweptDay> _users = [];

	public bool IsSwept(int userId, DateOnly day, int autoAcceptAfterDays)
	{
		using var scope = _syncRoot.EnterScope();
		// True only for the exact (day, delay) pair, so a new day or a changed delay reports
		// false.
		return _users.TryGetValue(userId, out var swept) &&
			swept == new SweptDay(day, autoAcceptAfterDays);
	}

	public void Swept(int userId, DateOnly day, int autoAcceptAfterDays)
	{
		using var scope = _syncRoot.EnterScope();
		_users[userId] = new SweptDay(day, autoAcceptAfterDays);
	}

	public void InvalidateCache()
	{
		using var scope = _syncRoot.EnterScope();
		// Clears all records, so every user is swept again on the next run.
		_users.Clear();
	}

	private record SweptDay(DateOnly Day, int AutoAcceptAfterDays);
}
