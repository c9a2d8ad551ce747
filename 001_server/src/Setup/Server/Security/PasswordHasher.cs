/*
 * Hashes and verifies passwords with ASP.NET Core Identity's V3 format and a fixed iteration
 * count, so every hash this class makes uses the same settings. One shared object is passed as the
 * user argument; Identity's default hasher does not read it.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;

namespace Oblatix.CyveTor.Server.Security;

public class PasswordHasher
{
    private const int IterationCount = 100_000;

    private readonly PasswordHasher<object> _passwordHasher = new(Options.Create(new PasswordHasherOptions
    {
        CompatibilityMode = PasswordHasherCompatibilityMode.IdentityV3,
        IterationCount = IterationCount //this is default CyveTor password hashing, dont change it
    }));

    private static readonly object User = new();

    public string HashPassword(string password)
    {
        return _passwordHasher.HashPassword(User, password);
    }

    /// <summary>
    /// Identity returns SuccessRehashNeeded for a V2 hash, or for one with fewer iterations than
    /// configured.
    /// </summary>
    public virtual PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
    {
        return _passwordHasher.VerifyHashedPassword(User, hashedPassword, providedPassword);
    }
}
