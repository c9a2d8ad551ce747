/*
 * Maps Windows SID strings to NT account names in one batch, Windows only, keeping null for SIDs
 * that do not resolve.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Oblatix.CyveTor.Server.Users;

public static class WindowsAccountNames
{
	[SupportedOSPlatform("windows")]
	public static IReadOnlyDictionary<string, string?> Translate(IReadOnlyList<string> securityIdentifiers)
	{
		var identityReferences = new IdentityReferenceCollection();
		// A malformed SID string throws here, before any translation.
		foreach (var securityIdentifier in securityIdentifiers)
			identityReferences.Add(new SecurityIdentifier(securityIdentifier));

		// forceSuccess false leaves unresolved entries as SecurityIdentifier instead of throwing,
		// and those become null below.
		var translatedAccounts = identityReferences.Translate(typeof(NTAccount), false);
		if (translatedAccounts.Count != securityIdentifiers.Count)
			throw new InvalidOperationException(
				$"Windows SID translation returned {translatedAccounts.Count} results for {securityIdentifiers.Count} accounts.");

		var accountNamesBySecurityIdentifier =
			new Dictionary<string, string?>(StringComparer.Ordinal);
		// Results are paired with the inputs by index, and Add throws on a duplicate SID.
		for (var i = 0; i < translatedAccounts.Count; i++)
			accountNamesBySecurityIdentifier.Add(
				securityIdentifiers[i],
				translatedAccounts[i] is NTAccount account ? account.Value : null);

		return accountNamesBySecurityIdentifier;
	}
}
