/*
 * Records whether a server is linked to a license, with a trimmed server id and service token, and
 * converts it to and from the one string kept in server storage: "unlinked", or the id and token
 * joined by a colon.
 */
namespace Oblatix.CyveTor.Server.Licensing
{
	internal record LicenseLink(LicenseLinkState LinkState, string ServerUniqueId, string ServiceToken)
	{
		/// <summary>
		/// Trimming happens when the record is built, so a null argument stays null.
		/// </summary>
		public string ServerUniqueId { get; } = ServerUniqueId?.Trim();

		public string ServiceToken { get; } = ServiceToken?.Trim();

		public static readonly LicenseLink NotLinked = new LicenseLink(LicenseLinkState.NotLinked, (string)null, (string)null);

		public static LicenseLink Linked(string serverUniqueId, string serviceToken)
		{
			return new LicenseLink(LicenseLinkState.Linked, serverUniqueId, serviceToken);
		}

		public string SerializeForServerStorage()
		{
			if (LinkState == LicenseLinkState.NotLinked)
			{
				return "unlinked";
			}
			if (LinkState == LicenseLinkState.Linked && !string.IsNullOrEmpty(ServerUniqueId) && !string.IsNullOrEmpty(ServiceToken))
			{
				string text = ServerUniqueId + ":" + ServiceToken;
				return text;
			}
			// A Linked value that lacks an id or a token serializes as an empty string, which
			// deserializes back to null.
			return string.Empty;
		}

		public static LicenseLink DeserializeFromServerStorage(string valueFromStorage)
		{
			if (string.IsNullOrWhiteSpace(valueFromStorage))
			{
				return null;
			}
			if (valueFromStorage == "unlinked")
			{
				return new LicenseLink(LicenseLinkState.NotLinked, null, null);
			}
			string[] array = valueFromStorage.Split(':');
			// For "abc:xyz" this gives id "abc" and token "xyz"; any parts after a second colon
			// are dropped.
			return new LicenseLink(LicenseLinkState.Linked, array[0], array[1]);
		}
	}
}
