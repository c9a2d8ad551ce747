/*
 * Reads the global client settings, prepares their licensing section, and turns the stored license
 * string into a ServerLicense. It returns null when nothing usable is stored or no key info comes
 * back, ServerLicense.NotLinked for "unlinked", and otherwise the link combined with key info from
 * the link key generator.
 */
using System;
using System.Collections.Generic;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
namespace Oblatix.CyveTor.Server.Licensing
{
	internal class LicenseProvider
	{
		private readonly GlobalAppSettings appSettings;

		private readonly LicenseLinkKeyGenerator linkKeyGenerator;

		public LicenseProvider(GlobalAppSettings appSettings, LicenseLinkKeyGenerator linkKeyGenerator)
		{
			this.appSettings = appSettings;
			this.linkKeyGenerator = linkKeyGenerator;
		}

		public ServerLicense GetLicense()
		{
			ClientSettingsDto clientSettings = appSettings.GetSnapshotForGlobalScope().GetClientSettings().DeserializeGlobal();
			ClientSettingsLicensingDto licensing = ((clientSettings == null) ? null : clientSettings.Licensing);
			LicensingSettingsHelper.Prepare(licensing);
			// A missing settings object or licensing section passes null here, which deserializes
			// to null.
			LicenseLink link = LicenseLink.DeserializeFromServerStorage((licensing == null) ? null : licensing.License);
			if (link == null)
			{
				return null;
			}
			if (link.LinkState == LicenseLinkState.NotLinked)
			{
				return ServerLicense.NotLinked;
			}
			LicenseKeyInfo licenseKey = linkKeyGenerator.GetLicenseKey(link.ServerUniqueId, link.ServiceToken);
			if (licenseKey == null)
			{
				return null;
			}
			return new ServerLicense(link, licenseKey);
		}
	}
}
