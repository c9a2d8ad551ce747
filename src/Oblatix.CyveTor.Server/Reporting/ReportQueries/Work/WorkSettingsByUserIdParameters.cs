namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

/// <summary>
/// Whose work settings (expected work time …) to read, and for which days (both included).
/// </summary>
public record WorkSettingsByUserIdParameters(int[] UserIds, DateOnly From, DateOnly To);
