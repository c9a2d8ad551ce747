using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users {
    /// <summary>
    /// The outcome of resolving the server user for a request.
    /// </summary>
    public sealed record RequestUserResolution(ResolvedRequestUser? RequestUser, bool NoLongerResolves = false) {
        /// <summary>
        /// NoLongerResolves is false here. Anonymous and IdentityNoLongerResolves both carry a null
        /// user and differ only by that flag.
        /// </summary>
        public static RequestUserResolution Resolved(ResolvedRequestUser requestUser) => new(requestUser);

        /// <summary>
        /// A request that resolves to no user.
        /// </summary>
        public static RequestUserResolution Anonymous { get; } = new((ResolvedRequestUser?)null);

        /// <summary>
        /// A request whose signed-in identity no longer resolves to a user.
        /// </summary>
        public static RequestUserResolution IdentityNoLongerResolves { get; } = new((ResolvedRequestUser?)null, NoLongerResolves: true);
    }
}
