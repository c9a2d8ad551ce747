/*
 * Resolves a batch of SID strings to Windows account names in a single translation call. The
 * result is keyed by the input SID strings, compared ordinally, and an entry that does not come
 * back as an NTAccount maps to null.
 */
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Oblatix.CyveTor.Server.Users;

public static class WindowsAccountNames
{
  [SupportedOSPlatform("windows")]
  public static IReadOnlyDictionary<string, string?> Translate(IReadOnlyList<string> securityIdentifiers)
  {
    // Results are mapped back by position, so the count has to match the input.
    var identifiers = new IdentityReferenceCollection();
    // A malformed SID string makes the SecurityIdentifier constructor throw before any translation
    // runs.
    foreach (var identifier in securityIdentifiers)
      identifiers.Add(new SecurityIdentifier(identifier));

    var resolved = identifiers.Translate(typeof(NTAccount));
    if (resolved.Count != securityIdentifiers.Count)
      throw new InvalidOperationException(
        $"Windows SID translation returned {resolved.Count} results for {securityIdentifiers.Count} accounts.");

    var names = new Dictionary<string, string?>(StringComparer.Ordinal);
    // Add throws if the same SID string appears twice in the input.
    for (var i = 0; i < resolved.Count; i++)
      names.Add(securityIdentifiers[i], (resolved[i] as NTAccount)?.Value);

    return names;
  }
}
