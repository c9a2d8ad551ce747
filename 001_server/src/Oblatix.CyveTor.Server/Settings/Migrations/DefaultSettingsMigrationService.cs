/*
 * Writes a set of default global settings, but only when the document database connection has no
 * recorded FromVersion. Every change goes through one global settings updater that is committed
 * once at the end. Client settings are initialized only if none exist at global scope. Tag
 * appending is turned on only when multitenancy is enabled. The work-time active time is always
 * set to a tag list combined with OR.
 */
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace Oblatix.CyveTor.Server.Settings.Migrations
{
    public class DefaultSettingsMigrationService
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly DatabaseUpgrades _databaseUpgrades;
        private readonly DocumentDatabase _documentDatabase;
        private readonly IMultitenancySettings _multitenancySettings;

        public DefaultSettingsMigrationService(GlobalAppSettings globalAppSettings, DatabaseUpgrades databaseUpgrades, DocumentDatabase documentDatabase, IMultitenancySettings multitenancySettings)
        {
            _globalAppSettings = globalAppSettings;
            _databaseUpgrades = databaseUpgrades;
            _documentDatabase = documentDatabase;
            _multitenancySettings = multitenancySettings;
        }

        public async Task MigrateAsync(CancellationToken cancellationToken = default)
        {
            var connection = _databaseUpgrades.Get(_documentDatabase.ConnectionInfoKey, "Document");
            // A non-null FromVersion means upgrades ran from an earlier version. In that case
            // nothing here is written, so existing settings are kept.
            var executedUpdates = connection.FromVersion != null;
            if (!executedUpdates)
            {
                using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);

                var snapshot = _globalAppSettings.GetSnapshotForGlobalScope();
                // The committed global snapshot is checked, not the updater, so client settings
                // already stored are never overwritten.
                var shouldInitializeClientSettings = snapshot.GetClientSettings() == null;
                if (shouldInitializeClientSettings)
                {
                    var newClientSettings = updater.GetClientSettings();
                    // Every profile is copied with Enabled forced to true. A null Profiles stays
                    // null instead of throwing.
                    newClientSettings = newClientSettings with
                    {
                        Profiles = newClientSettings.Profiles?.Select(p => p with
                        {
                            Enabled = true
                        }).ToArray()
                    };
                    updater.SetClientSettings(newClientSettings);
                }

                if (_multitenancySettings.Enabled)
                {
                    updater.SetAllowAppendTags(true);
                }
                updater.SetWorkTimeActiveTime(new ServerActiveTimeSettings(ActiveTimeSource.TagList, ActiveTagsType.Or));

                // The changes made through the updater are saved together in this single commit.
                await updater.CommitAsync().ConfigureAwait(false);
            }
        }
    }
}
