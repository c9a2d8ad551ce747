namespace Oblatix.CyveTor.Shared.Display;

/// <summary>
/// Whether times of day are shown in 12-hour (AM/PM) or 24-hour form.
/// </summary>
public enum DisplayHourFormat
{
    H_12,
    H_24,
    Value24 = H_24
}
