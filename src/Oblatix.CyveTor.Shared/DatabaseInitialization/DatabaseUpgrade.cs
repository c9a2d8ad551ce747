namespace Oblatix.CyveTor.Shared.DatabaseInitialization;

/// <summary>
/// What this run did to a schema: upgraded it from FromVersion (null: created it) to ToVersion.
/// </summary>
public record DatabaseUpgrade(int? FromVersion, int ToVersion);
