/*
 * Serves the team admin endpoints. One builds a SaveTeamGetModel describing a team's name and
 * members, and another deletes a team. Both first assert the ManageTeamGroup operation on the
 * current token. Edit returns one of two shapes, depending on the effective authentication type.
 * In multi-method mode it returns only selected-user models looked up by member id. Otherwise it
 * returns every username, plus each member written as "username" or "username;device display
 * name", using a map from environment id to device display name built from the timeline
 * environment database.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Teams
{
    [Route("ui-api/teams")]
    public class TeamsController : Controller
    {
        private readonly IUserDatabase _userDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;

        public TeamsController(
            IUserDatabase userDatabase,
            TeamDatabase teamDatabase,
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader)
        {
            _userDatabase = userDatabase;
            _teamDatabase = teamDatabase;
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        }

        [Authorize]
        [HttpGet]
        [Route("edit")]
        public async Task<object> Edit(int? teamId, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageTeamGroup);
            // A null teamId means a new team. A fresh Team stands in so the member code below
            // still runs, and its placeholder name is not sent back because teamName stays empty.
            var team = teamId == null ? Team.CreateNew("new team") : await _teamDatabase.GetAsync(teamId.Value, cancellationToken);
            var teamName = teamId == null ? "" : team.Name;

            if (_effectiveAuthenticationTypeReader.IsMultiMethod())
            {
                // Distinct keeps the user query from asking for the same id twice when several
                // member rows share a UserId.
                var userIds = team.Members.Select(m => m.UserId).Distinct().ToArray();
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

                // In multi-method mode the two username lists are empty arrays, so the client
                // works only from SelectedUsers.
                return new SaveTeamGetModel
                {
                    Name = teamName,
                    AllUsers = Array.Empty<string>(),
                    Users = Array.Empty<string>(),
                    SelectedUsers = users.Select(SelectedUserModel.Create).ToArray()
                };
            }

            // Passing false builds the map keyed by environment id with the device display name as
            // value.
            var deviceDisplayNamesByEnvironmentIds = await GetEnvironmentIdOrDeviceDisplayName(false)
                .ConfigureAwait(false);
            var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken);
            return new SaveTeamGetModel
            {
                Name = teamName,
                AllUsers = allUsers
                    .Select(u => u.Username.MustNotBeNull(nameof(u.Username)))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToArray(),
                Users = team.Members
                    .Select(gm => new
                    {
                        User = allUsers.FirstOrDefault(u => u.UserId == gm.UserId),
                        SourceName = string.IsNullOrEmpty(gm.EnvironmentId)
                            ? null
                            : deviceDisplayNamesByEnvironmentIds[gm.EnvironmentId]
                    })
                    .Where(x => x.User != null)
                    .Select(x => FormatTeamMember(x.User!.Username.MustNotBeNull(nameof(x.User.Username)), x.SourceName))
                    .ToArray()
            };
        }

        [Authorize]
        [HttpPost]
        [Route("delete")]
        public async Task Delete(int teamId)
        {
            // The delete is not tied to a request cancellation token.
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageTeamGroup);
            await _teamDatabase.DeleteAsync(teamId, CancellationToken.None);
        }

        /// <summary>
        /// Joins a username with an optional source, e.g. ("user1", "Laptop-7") gives
        /// "user1;Laptop-7", and ("user1", null) gives "user1".
        /// </summary>
        private string FormatTeamMember(string username, string? sourceName)
        {
            return sourceName == null
                ? username
                : $"{username};{sourceName}";
        }

        /// <summary>
        /// The flag chooses the map's direction: true maps display name to environment id, false
        /// the reverse. ToDictionary throws ArgumentException if the chosen key repeats.
        /// </summary>
        private async Task<Dictionary<string, string>> GetEnvironmentIdOrDeviceDisplayName(bool getEnvironmentIdAsValue)
        {
            if (getEnvironmentIdAsValue)
            {
                var environments = await _timelineEnvironmentDatabase.GetAllAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                return environments.ToDictionary(e => e.DeviceDisplayName, e => e.Environment.EnvironmentId);
            }
            else
            {
                var environments = await _timelineEnvironmentDatabase.GetAllAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                return environments.ToDictionary(e => e.Environment.EnvironmentId, e => e.DeviceDisplayName);
            }
        }
    }
}
