namespace Oblatix.CyveTor.Shared.DatabaseInitialization;

/// <summary>
/// Told when the database is being created or upgraded, so that the server starting page can say so.
/// </summary>
public interface IDatabaseUpdateNotifier
{
    void CreateStarted();

    void UpgradeStarted();

    void DatabaseInitializationCompleted();
}
