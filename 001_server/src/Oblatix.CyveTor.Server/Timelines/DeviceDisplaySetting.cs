/*
 * Record pairing a device's display order with its visibility text.
 */
namespace Oblatix.CyveTor.Server.Timelines;

public record DeviceDisplaySetting(int Order, string Visibility);
