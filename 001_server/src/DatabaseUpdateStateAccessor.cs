/*
 * Records which database step is running (creating, upgrading, or none once initialization
 * completes) so the server starting page can report it as its state text.
 */
using Oblatix.CyveTor.Shared.DatabaseInitialization;

namespace Oblatix.CyveTor.Server.Hosting.ServerStarting;

public class DatabaseUpdateStateAccessor : IDatabaseUpdateNotifier
{
    public DatabaseUpdateState State { get; private set; }

    public void CreateStarted() => State = DatabaseUpdateState.Creating;

    public void UpgradeStarted() => State = DatabaseUpdateState.Upgrading;

    public void DatabaseInitializationCompleted() => State = DatabaseUpdateState.None;
}
