using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Timelines;

/// <summary>
///   Reads a user's saved device order from the global application settings.
/// </summary>
public class DeviceOrderReader
{
	public DeviceOrderReader
	(
		GlobalAppSettings appSettings,
		TimelineEnvironmentDatabase timelineEnvironmentDatabase,
		IUserAccessor userAccessor
	)
	{
		_appSettings = appSettings;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		_userAccessor = userAccessor;
	}

	/// <summary>
	///   Reads the user's device order as environment ids: hidden devices are left out, devices with
	///   a saved order come first in that order, the rest follow ordered by name.
	/// </summary>
	/// <param name="userId">
	///   Whose order to read; when <c>null</c>, the signed-in user's.
	/// </param>
	public async Task<IReadOnlyList<string>> GetDeviceOrderAsync
	(
		int? userId,
		CancellationToken cancellationToken
	)
	{
		// Either an explicit id or a signed-in user is required. When both exist, the explicit id
		// wins.
		if (userId is null && !_userAccessor.HasValue)
		{
			throw new InvalidOperationException(
				"The device order needs a user: none is current and none was given.");
		}

		var effectiveUserId = userId ?? _userAccessor.User.UserId;
		userId = effectiveUserId;
		var asAnotherUser =
			_userAccessor.HasValue && _userAccessor.User.UserId != userId;
		var settingsById = GetSettingsById
		(
			_appSettings.GetSnapshot(),
			userId,
			asAnotherUser
		);
		var environments =
			await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		// Devices without a saved entry get int.MaxValue as their order, so they follow the saved
		// ones and are sorted by name. With no saved order at all, every device is sorted by name.
		return environments
			.Select
			(
				e => new
				{
					e.Environment.EnvironmentId,
					DisplayName = e.DeviceDisplayName,
					Setting =
						settingsById?.GetValueOrDefault(e.Environment.EnvironmentId),
				}
			)
			.Where(e => e.Setting?.Visibility != EnvironmentVisibility.Hidden)
			.OrderBy(e => OrderKey(null, e.Setting, e.DisplayName))
			.Select(e => e.EnvironmentId)
			.ToList();
	}

	/// <summary>
	///   A user's saved device order, as a lookup keyed by environment id — or, when there is no
	///   saved order, <c>null</c>. Unless <paramref name="asAnotherUser"/> is set, the current
	///   user's order is read; otherwise the order saved for <paramref name="userId"/>.
	/// </summary>
	public static Dictionary<string, DeviceDisplaySetting>? GetSettingsById
	(
		IGlobalAppSettingsSnapshot snapshot,
		int? userId,
		bool asAnotherUser
	)
	{
		EnvironmentDisplayItem[]? display;
		if (!asAnotherUser)
		{
			display = snapshot.GetEnvironmentDisplay()?.Environments;
		}
		else
		{
			var displaySettings = snapshot.GetEnvironmentDisplay();
			// SingleOrDefault throws if the list holds two entries for the same user. No entry
			// gives null.
			display = displaySettings?.OtherUsers
				?.SingleOrDefault(e => e.UserId == userId)?.SaveDeviceOrderViewModel;
		}
		// A device's position in the saved list becomes its order; for [b, a], b gets 0 and a gets
		// 1. Duplicate environment ids make ToDictionary throw.
		return display?
			.Select((item, order) => (item, order))
			.ToDictionary
			(
				x => x.item.EnvironmentId,
				x => new DeviceDisplaySetting(x.order, x.item.Visibility)
			);
	}

	/// <summary>
	///   The sort key of a device: its display order, then its saved order, then its name.
	/// </summary>
	public static (int DisplayOrder, int ConfiguredOrder, string Name) OrderKey
	(
		int? displayOrder,
		DeviceDisplaySetting? setting,
		string name
	) =>
		(displayOrder ?? int.MaxValue, setting?.Order ?? int.MaxValue, name);

	private readonly GlobalAppSettings _appSettings;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	private readonly IUserAccessor _userAccessor;
}
