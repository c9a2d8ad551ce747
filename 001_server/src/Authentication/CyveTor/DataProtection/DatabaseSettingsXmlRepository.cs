/*
 * Keeps the data protection key ring as one encrypted XML string under a global setting. Reads
 * decrypt it through a global-scope snapshot and return the root's child elements. Writes take an
 * updater, read the current ring from it, append the new element, encrypt the whole ring again and
 * commit. A stored ring that cannot be decoded, decrypted or parsed is logged and treated as
 * empty, which leads the framework to create a new key.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.DataProtection
{
    [Obfuscation(Feature = "all", Exclude = false, ApplyToMembers = true)]
    public class DatabaseSettingsXmlRepository : IXmlRepository
    {
        private const string SettingsKey = "keys.dataProtection";

        private readonly GlobalAppSettings _appSettings;
        private readonly ILogger<DatabaseSettingsXmlRepository> _logger;

        public DatabaseSettingsXmlRepository(
            GlobalAppSettings appSettings,
            ILogger<DatabaseSettingsXmlRepository> logger)
        {
            _appSettings = appSettings;
            _logger = logger;
        }

        public IReadOnlyCollection<XElement> GetAllElements()
        {
            var snapshot = _appSettings.GetSnapshotForGlobalScope();

            // If the key cannot be updated yet, reading throws instead of returning an empty ring,
            // which would otherwise look the same as having no keys.
            if (!snapshot.CanUpdate(SettingsKey))
            {
                throw new InvalidOperationException(
                    "The data protection key ring was read before the database settings were attached.");
            }

            return ReadKeyRing(snapshot);
        }

        public void StoreElement(XElement element, string friendlyName)
        {
            // IXmlRepository only offers a synchronous store, so this blocks on the async write;
            // the ConfigureAwait(false) calls inside keep the wait from needing the caller's
            // context.
            StoreElementAsync(element).GetAwaiter().GetResult();
        }

        private async Task StoreElementAsync(XElement element)
        {
            var updater = await _appSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);

            try
            {
                // The whole ring is rewritten on each store, so a ring holding 2 keys is saved as
                // a keyRing element with 3 children.
                var keyRing = new XElement("keyRing", ReadKeyRing(updater).Append(element));

                // DisableFormatting serializes the XML without indentation before it is encrypted.
                updater.Update(SettingsKey, EncryptionHelper.Encrypt(keyRing.ToString(SaveOptions.DisableFormatting)));
                await updater.CommitAsync().ConfigureAwait(false);
            }
            finally
            {
                // The updater is disposed even when encryption or commit throws.
                updater.Dispose();
            }
        }

        private IReadOnlyCollection<XElement> ReadKeyRing(IGlobalAppSettingsSnapshot snapshot)
        {
            var encryptedKeyRing = snapshot.Get<string>(SettingsKey);

            // A missing value, as on first start, yields an empty ring rather than an error.
            if (encryptedKeyRing is null)
            {
                return [];
            }

            try
            {
                var keyRingXml = EncryptionHelper.Decrypt(encryptedKeyRing);

                // Only direct children of the root element are returned, and the root's name is
                // not checked.
                return XElement.Parse(keyRingXml).Elements().ToArray();
            }
            catch (Exception exception) when (
                exception is FormatException or CryptographicException or XmlException)
            {
                // Only format, cryptographic and XML errors are caught here; others propagate.
                // Because StoreElementAsync reads through this same method, the next stored key
                // also sees an empty ring and replaces the unreadable value.
                _logger.LogError(exception, "Error reading the data protection key ring. A new key will replace it.");
                return [];
            }
        }
    }
}
