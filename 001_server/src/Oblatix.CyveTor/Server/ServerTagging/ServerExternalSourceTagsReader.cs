/*
 * Reads the tag combinations offered by tag sources and returns them as recent-tag entries for a
 * user. It first resolves the user whose tags may be edited and builds a user context for them.
 * The tag source query then runs inside a scope created from that context, so it runs as that
 * user. Each combination becomes one RecentTag with its tags and notes, in source order.
 */
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tagging.AvailableTagsReading;

namespace Oblatix.CyveTor.Server.ServerTagging
{
    public class ServerExternalSourceTagsReader : IExternalSourceTagsReader
    {
        private readonly ServerTagEditingUserHelper _tagEditingUserHelper;
        private readonly TagSourceService _tagSourceService;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly UserContextFactory _userContextFactory;

        public ServerExternalSourceTagsReader(ServerTagEditingUserHelper tagEditingUserHelper, TagSourceService tagSourceService, IUserContextScopeFactory userContextScopeFactory, UserContextFactory userContextFactory)
        {
            _tagEditingUserHelper = tagEditingUserHelper;
            _tagSourceService = tagSourceService;
            _userContextScopeFactory = userContextScopeFactory;
            _userContextFactory = userContextFactory;
        }

        public async Task<RecentTag[]> GetAsync(int? userId, CancellationToken cancellationToken)
        {
            var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(userId, cancellationToken).ConfigureAwait(false);
            var userContext = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);
            using (_userContextScopeFactory.Create(userContext))
            {
                // The async sequence is fully read with ToArrayAsync while the scope is still
                // open. Reading it lazily after the using block would run outside the user
                // context.
                var combinations = await _tagSourceService.GetTagCombinationsAsync(cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
                return combinations.Select(x => RecentTag.Create(x.Tags.ToArray(), x.Notes, 0)).ToArray();
            }
        }
    }
}
