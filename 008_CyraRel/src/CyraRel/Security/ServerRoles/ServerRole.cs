/*
 * Defines the fixed set of server roles as static instances, each with an id, translation key,
 * optional display order and permission arrays. Every instance is recorded in a private registry
 * as it is created, so roles can be looked up by id or listed through All. Each role's
 * ServerRoleKey ties its id to the server resource key.
 */
using Oblatix.CyveTor.Server.Extensions;
using Oblatix.CyveTor.Shared.Security;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Server.Security.ServerRoles
{
    public class ServerRole
    {
        /// <summary>
        /// Static initializers run in text order, so this dictionary must be declared before the
        /// role fields; placed below them, CreateServerRole would hit a null dictionary and the
        /// type would fail to initialize.
        /// </summary>
        private static readonly Dictionary<int, ServerRole> _serverRoles = new Dictionary<int, ServerRole>();

        public int ServerRoleId { get; }
        public string TranslationKey { get; }
        public int? DisplayOrder { get; }
        public Operation[] Permissions { get; }
        public Operation[] PermissionsWhenMemberArchived { get; }

        /// <summary>
        /// Builds a new key on each access, so callers rely on ResourceRoleKey value equality
        /// rather than reference equality.
        /// </summary>
        public ResourceRoleKey ServerRoleKey => new ResourceRoleKey(ResourceKey.Server, ServerRoleId);

        private ServerRole(int serverRoleId, string translationKey, int? displayOrder, Operation[] permissions, Operation[] permissionsWhenMemberRemoved)
        {
            ServerRoleId = serverRoleId;
            TranslationKey = translationKey;
            DisplayOrder = displayOrder;
            Permissions = permissions;
            PermissionsWhenMemberArchived = permissionsWhenMemberRemoved;
        }

        public static ServerRole[] All { get; private set; }

        public static ServerRole Get(int serverRoleId)
        {
            // Throws KeyNotFoundException for an id not among the defined roles, such as 5.
            return _serverRoles[serverRoleId];
        }
        /// <summary>
        /// Administrator permissions are the regular-user set (Basic merged with UiBasic) passed
        /// through Invert.
        /// </summary>
        public static readonly ServerRole Administrator = CreateServerRole(
            serverRoleId: 1,
            translationKey: Shared.Localization.Server.ServerRole_TranslationKey.Administrator,
            displayOrder: null,
            permissions: Operation.Basic.Merge(Operation.UiBasic).Invert(),
            permissionsWhenMemberArchived: null);
        public static readonly ServerRole ContentReader = CreateServerRole(
            serverRoleId: 2,
            translationKey: Shared.Localization.Server.ServerRole_TranslationKey.ContentReader,
            displayOrder: 1,
            permissions: Operation.ContentReader,
            permissionsWhenMemberArchived: Operation.ArchivedMembersReadOnly);

        public static readonly ServerRole ContentEditor = CreateServerRole(
            serverRoleId: 3,
            translationKey: Shared.Localization.Server.ServerRole_TranslationKey.ContentEditor,
            displayOrder: 2,
            permissions: Operation.ContentEditor,
            permissionsWhenMemberArchived: Operation.ArchivedMembersReadOnly);

        public static readonly ServerRole RegularUser = CreateServerRole(
            serverRoleId: 4,
            translationKey: Shared.Localization.Server.ServerRole_TranslationKey.RegularUser,
            displayOrder: 0,
            permissions: Operation.Basic.Merge(Operation.UiBasic),
            permissionsWhenMemberArchived: null);

        /// <summary>
        /// Permissions is null here, so code reading Permissions must allow for null.
        /// </summary>
        public static readonly ServerRole NoUiPermissions = CreateServerRole(
            serverRoleId: 100,
            translationKey: Shared.Localization.Server.ServerRole_TranslationKey.NoUiPermissions,
            displayOrder: null,
            permissions: null,
            permissionsWhenMemberArchived: null);

        private static ServerRole CreateServerRole(int serverRoleId, string translationKey, int? displayOrder, Operation[] permissions, Operation[] permissionsWhenMemberArchived)
        {
            var serverRole = new ServerRole(serverRoleId, translationKey, displayOrder, permissions, permissionsWhenMemberArchived);
            // Dictionary.Add throws on a repeated id, which keeps ids unique; All is rebuilt after
            // every add, so it holds every role created so far.
            _serverRoles.Add(serverRoleId, serverRole);
            All = _serverRoles.Values.ToArray();
            return serverRole;
        }

        public override string ToString()
        {
            return TranslationKey;
        }
    }
}
