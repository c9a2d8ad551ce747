namespace Oblatix.CyveTor.Shared.Mcp.Tools;

/// <summary>
/// A row of a users table that other tables refer to by <see cref="Ref"/>.
/// </summary>
public record UserTableRow(int Ref, UserModel User);
