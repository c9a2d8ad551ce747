/*
 * Lists the devices on which the current user owns at least one timeline, for a device picker.
 * Handle loads every timeline environment into a lookup keyed by environment id. It then reads all
 * timelines and the server's own environment from an app-settings snapshot. It keeps the user's
 * timelines, one per environment, and names each device through DeviceNameHelper.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.DevicePicker;

/// <summary>
/// Carries no parameters; the user whose devices are returned comes from IUserAccessor, and only
/// authenticated callers may send it.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetDevicesForUserRequest : IRequest<GetDevicesForUserResponse>;

public record GetDevicesForUserResponse(DeviceModel[] Devices);

public record DeviceModel(
	string Name,
	string Id
);

public class GetDevicesForUserRequestHandler : IRequestHandler<GetDevicesForUserRequest, GetDevicesForUserResponse>
{
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	private readonly ITimelineService _timelineService;
	private readonly IUserAccessor _userAccessor;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly DeviceNameHelper _deviceNameHelper;

	public GetDevicesForUserRequestHandler(
		TimelineEnvironmentDatabase timelineEnvironmentDatabase,
		IUserAccessor userAccessor,
		ITimelineService timelineService,
		GlobalAppSettings globalAppSettings,
		DeviceNameHelper deviceNameHelper
	)
	{
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		_userAccessor = userAccessor;
		_timelineService = timelineService;
		_globalAppSettings = globalAppSettings;
		_deviceNameHelper = deviceNameHelper;
	}

	public async Task<GetDevicesForUserResponse> Handle(GetDevicesForUserRequest request, CancellationToken cancellationToken)
	{
		var timelineEnvironments = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken);
		// ToDictionary throws if two environments share an id; lookups use GetValueOrDefault, so a
		// timeline with no matching environment passes null to GetDeviceDisplayName.
		var devices = timelineEnvironments.ToDictionary(t => t.Environment.EnvironmentId);

		var timelines = await _timelineService.GetTimelinesAsync(cancellationToken);
		var deviceInfo = _globalAppSettings.GetSnapshot().GetEnvironment();

		// DistinctBy keeps the first timeline per environment, so two owned timelines on one
		// device give a single entry; the display-name lambda is handed to the helper uncalled,
		// next to the server's own environment id.
		var devicesDto = timelines.Where(t => t.OwnerId == _userAccessor.User.UserId)
			.DistinctBy(t => t.EnvironmentId)
			.Select(t => new DeviceModel(_deviceNameHelper.GetDeviceName(t.EnvironmentId, deviceInfo.EnvironmentId, () => t.GetDeviceDisplayName(devices.GetValueOrDefault(t.EnvironmentId))), t.EnvironmentId))
			.ToArray();

		return new GetDevicesForUserResponse(devicesDto);
	}
}
