namespace Oblatix.CyveTor.Server.Authentication.MultiMethod {
    /// <summary>
    /// Outcome of looking up a method's external identifier in its directory.
    /// <paramref name="SyncError"/> is set when the account could not be read
    /// (the code surfaced in the login error); <paramref name="IsDomainUnavailable"/>
    /// marks the failure as affecting the whole method rather than just the account.
    /// </summary>
    public record DirectoryAccountLookup(
        string ExternalKey,
        DirectoryAccountVerdict Verdict,
        DirectoryAccountProfile Profile,
        string SyncError,
        bool IsDomainUnavailable) {

        public static DirectoryAccountLookup Found(string externalKey, DirectoryAccount account) =>
            Found(externalKey, DirectoryAccountProfile.From(account), account.Verdict);

        public static DirectoryAccountLookup Found(
            string externalKey,
            DirectoryAccountProfile profile,
            DirectoryAccountVerdict verdict) =>
            new(externalKey, verdict, profile, SyncError: null, IsDomainUnavailable: false);

        public static DirectoryAccountLookup NotFound(string externalKey) =>
            StatusOnly(externalKey, DirectoryAccountVerdict.NotFound);

        /// <summary>
        /// A verdict with no profile and no error, as NotFound uses.
        /// </summary>
        public static DirectoryAccountLookup StatusOnly(string externalKey, DirectoryAccountVerdict verdict) =>
            new(externalKey, verdict, Profile: null, SyncError: null, IsDomainUnavailable: false);

        /// <summary>
        /// Keeps the verdict but drops the profile, and carries the fixed "unreadable" code.
        /// </summary>
        public static DirectoryAccountLookup Unreadable(string externalKey, DirectoryAccountVerdict verdict) =>
            new(externalKey, verdict, Profile: null, "unreadable", IsDomainUnavailable: false);

        /// <summary>
        /// No verdict or profile, so the account's state is unknown and only the given error code
        /// is carried.
        /// </summary>
        public static DirectoryAccountLookup ReadFailed(string externalKey, string syncError) =>
            new(externalKey, Verdict: null, Profile: null, syncError, IsDomainUnavailable: false);

        public static DirectoryAccountLookup AccountUnavailable(string externalKey) =>
            new(externalKey, Verdict: null, Profile: null, SyncError: "unreachable", IsDomainUnavailable: false);

        /// <summary>
        /// Same "unreachable" code as AccountUnavailable, but flagged so the failure is treated as
        /// method-wide rather than limited to this account.
        /// </summary>
        public static DirectoryAccountLookup DomainUnavailable(string externalKey) =>
            new(externalKey, Verdict: null, Profile: null, SyncError: "unreachable", IsDomainUnavailable: true);
    }
}
