/*
 * Keeps the data protection key ring as XML in the global app settings, so keys are read from and
 * added to that shared store. Reads use a global settings snapshot. Writes open an updater,
 * rebuild a root element from the existing elements plus the new one, and commit it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Core
{
    public partial class XmlDataProtectionRepository : IXmlRepository
    {
        /// <summary>
        /// Settings key under which the whole key ring is stored as one XML string.
        /// </summary>
        private const string Key = "keys.dataProtection";

        private readonly GlobalAppSettings _appSettings;
        private readonly ILogger<XmlDataProtectionRepository> _logger;

        public XmlDataProtectionRepository(GlobalAppSettings appSettings, ILogger<XmlDataProtectionRepository> logger)
        {
            _appSettings = appSettings;
            _logger = logger;
        }

        public IReadOnlyCollection<XElement> GetAllElements()
        {
            var snapshot = _appSettings.GetSnapshotForGlobalScope();
            if (!snapshot.CanUpdate(nameof(Key)))
            {
                // Reading throws rather than returning elements when the snapshot's CanUpdate
                // check fails.
                throw new InvalidOperationException("Cannot read settings, file is busy");
            }

            return GetElements(snapshot);
        }

        private async Task StoreElementAsync(XElement element)
        {
            using (var writeableSnapshot = await _appSettings.GetUpdaterForGlobalScopeAsync())
            {
                // Each store rewrites the whole value; for example, two stored keys plus the new
                // one become a root with three children.
                var root = new XElement("root", GetElements(writeableSnapshot).Append(element));
                // DisableFormatting writes the XML on a single line without indentation.
                writeableSnapshot.Update(Key, root.ToString(SaveOptions.DisableFormatting));
                await writeableSnapshot.CommitAsync();
            }
        }

        public void StoreElement(XElement element, string friendlyName)
        {
            // IXmlRepository.StoreElement is synchronous, so this blocks until the asynchronous
            // update and commit finish.
            StoreElementAsync(element).GetAwaiter().GetResult();
        }
    }
}
