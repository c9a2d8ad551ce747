/*
 * Saves the order and visibility of environments shown in the day view into global app settings.
 * After checking the caller may edit tags, it turns each submitted item into a display item,
 * keeping the submitted order. It then opens a settings updater and writes either the top-level
 * environment list (no user id) or a per-user override, replacing any earlier override for that
 * user. Nothing is stored until the updater commits.
 */
using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.UiHandlers.Server.Pages.Shared.Settings;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class SaveDeviceOrderRequestHandler : IRequestHandler<SaveDeviceOrderRequest, Unit>
{
	readonly ITagEditingUserIdValidator _tagEditingUserIdValidator;
	readonly GlobalAppSettings _globalAppSettings;

	public SaveDeviceOrderRequestHandler(
		ITagEditingUserIdValidator tagEditingUserIdValidator,
		GlobalAppSettings globalAppSettings
	)
	{
		_tagEditingUserIdValidator = tagEditingUserIdValidator;
		_globalAppSettings = globalAppSettings;
	}

	public async Task<Unit> Handle(SaveDeviceOrderRequest request, CancellationToken cancellationToken)
	{
		// Validation runs before any settings are read or changed.
		await _tagEditingUserIdValidator.AssertUserForTagEditingAsync(request.UserId, cancellationToken)
			.ConfigureAwait(false);

		// One item with a null or empty EnvironmentId rejects the whole request, so nothing is
		// saved.
		if (request.SaveDeviceOrderViewModel.Any(e => string.IsNullOrEmpty(e.EnvironmentId)))
		{
			throw new ArgumentException("EnvironmentId must have a value.");
		}

		// The snapshot supplies whichever half of the display settings this request does not
		// replace, so that half is carried over unchanged.
		var globalSettings = _globalAppSettings.GetSnapshot();

		var environmentDisplaySettings = globalSettings.GetEnvironmentDisplay();
		// Visible items get a null visibility and hidden ones get Hidden.
		var newEnvironmentDisplayItems = request.SaveDeviceOrderViewModel
			.Select(d =>
				new EnvironmentDisplayItem(d.EnvironmentId,
					d.IsVisible ? null : EnvironmentVisibility.Hidden)).ToArray();

		using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);

		// With no user id, the top-level list is replaced and the existing per-user overrides are
		// kept as they are.
		if (!request.UserId.HasValue)
		{
			updater.SetEnvironmentDisplay(
				new EnvironmentDisplaySettings(
					newEnvironmentDisplayItems,
					environmentDisplaySettings?.OtherUsers
				)
			);
		}
		else
		{
			var otherUsers = environmentDisplaySettings?.OtherUsers ?? [];

			var newOtherUser = new EnvironmentDisplaySettingsForOtherUsers(
				newEnvironmentDisplayItems,
				request.UserId.Value
			);

			// Example: overrides exist for users A and B and the request is for B. A is kept, B's
			// old entry is dropped and the new B entry is appended, giving [A, new B].
			var newOtherUsers = otherUsers
				.Where(e => e.UserId != request.UserId)
				.Append(newOtherUser)
				.ToArray();

			updater.SetEnvironmentDisplay(
				new EnvironmentDisplaySettings(
					environmentDisplaySettings?.Environments,
					newOtherUsers
				)
			);
		}

		await updater.CommitAsync(cancellationToken).ConfigureAwait(false);

		return Unit.Value;
	}
}
