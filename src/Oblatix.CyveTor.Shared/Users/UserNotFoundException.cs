namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// The signed-in account has no server user (and may not get one made).
/// </summary>
public class UserNotFoundException() : Exception("The user was not found.");
