/*
 * Record holding a user's id, type, optional status and deleted flag.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public record AllowedOperationsUser(int UserId, string UserType, ServerUserStatus? Status, bool Deleted);
