/*
 * Limits repeated failed password checks per address with a growing lockout, keeping failure
 * counts in an in-memory dictionary keyed by a hash of the address. VerifyPassword does all its
 * work under one lock. It sometimes sweeps out expired entries, and it refuses the attempt while
 * the lockout for the current failure count is still running. Otherwise it checks the password and
 * records a failure on any result that is not a success. When no stored hash exists, the check
 * still runs against a random dummy hash, so unknown accounts cost the same hashing work. Clear
 * forgets one address, and InvalidateCache forgets every address and resets the sweep clock.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;

public class PasswordSignInAttemptLimiter(
    TimeProvider timeProvider,
    PasswordHasher passwordHasher) : ICacheThings
{
    public const int MaxAddresses = 100000;
    public const int EvictionBatchSize = 1000;
    public static readonly TimeSpan EntryLifetime = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(10);
    private readonly TimeProvider _timeProvider = timeProvider;
    private readonly PasswordHasher _passwordHasher = passwordHasher;
    /// <summary>
    /// Hash of a random value made once per instance; a match against it can never succeed, because
    /// success also requires a non-null stored hash.
    /// </summary>
    private readonly string _dummyHash = passwordHasher.HashPassword(
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));

    private readonly System.Threading.Lock _sync = new();
    private readonly Dictionary<UInt128, AttemptEntry> _attempts = [];
    private long? _lastCleanupTimestamp;

    public PasswordAttemptResult VerifyPassword(
        string address,
        string password,
        Func<string?> getPasswordHash)
    {
        using var cleanupLock = _sync.EnterScope();

        var key = CreateKey(address);
        var now = _timeProvider.GetTimestamp();

        // The first call starts the sweep clock, and sweeps then run at most once per
        // CleanupInterval, driven only by calls to this method.
        _lastCleanupTimestamp ??= now;
        if (_timeProvider.GetElapsedTime(_lastCleanupTimestamp.Value, now) >= CleanupInterval)
        {
            RemoveExpiredEntries(now);
        }

        var entry = GetActiveEntry(key, now);
        if (entry is not null)
        {
            var sinceLastFailure = _timeProvider.GetElapsedTime(entry.Value.LastFailureTimestamp, now);
            // Example: FailureCount 8 gives a lockout of 2^(8-6) = 4 seconds after the last
            // failure, while counts up to 5 give zero, so the first five failures are never
            // blocked.
            if (sinceLastFailure < GetLockoutDuration(entry.Value.FailureCount))
            {
                return PasswordAttemptResult.TooManyAttempts;
            }
        }

        var hash = getPasswordHash();
        var result = _passwordHasher.VerifyHashedPassword(hash ?? _dummyHash, password ?? "");
        // A null stored hash or an empty password counts as a failure even if the hasher reports a
        // match.
        if (result is not Microsoft.AspNetCore.Identity.PasswordVerificationResult.Failed
            && hash is not null && !string.IsNullOrEmpty(password))
        {
            return result is Microsoft.AspNetCore.Identity.PasswordVerificationResult.SuccessRehashNeeded
                ? PasswordAttemptResult.SuccessRehashNeeded
                : PasswordAttemptResult.Success;
        }

        byte newFailureCount = 1;
        if (entry is not null)
        {
            // The count stops at 15, which is the only count that reaches the 300 second cap (2^9
            // = 512 is clamped), since 14 gives 2^8 = 256 seconds.
            newFailureCount = (byte)Math.Min(entry.Value.FailureCount + 1, 15);
        }
        else if (_attempts.Count == MaxAddresses)
        {
            // Only new addresses trigger eviction, and only when the dictionary is exactly full;
            // known addresses are overwritten in place.
            MakeRoom(now);
        }

        _attempts[key] = new(now, newFailureCount);

        return PasswordAttemptResult.InvalidCredentials;
    }

    public void Clear(string address)
    {
        using var cleanupLock = _sync.EnterScope();
        _attempts.Remove(CreateKey(address));
    }

    public void InvalidateCache()
    {
        using var cleanupLock = _sync.EnterScope();
        _attempts.Clear();
        _lastCleanupTimestamp = null;
    }

    private AttemptEntry? GetActiveEntry(UInt128 key, long nowTimestamp)
    {
        if (!_attempts.TryGetValue(key, out AttemptEntry entry))
        {
            return null;
        }

        // Entries are dropped when read after 30 idle minutes, so the address starts again at one
        // failure.
        if (_timeProvider.GetElapsedTime(entry.LastFailureTimestamp, nowTimestamp) >= EntryLifetime)
        {
            _attempts.Remove(key);
            return null;
        }

        return entry;
    }

    private void RemoveExpiredEntries(long currentTimestamp)
    {
        foreach (var keyToRemove in _attempts
                     .Where(x => _timeProvider.GetElapsedTime(x.Value.LastFailureTimestamp, currentTimestamp) >=
                                 EntryLifetime)
                     .Select(x => x.Key)
                     .ToArray())
        {
            _attempts.Remove(keyToRemove);
        }

        _lastCleanupTimestamp = currentTimestamp;
    }

    private void MakeRoom(long nowTimestamp)
    {
        RemoveExpiredEntries(nowTimestamp);

        // If the sweep alone freed a batch's worth of room, nothing more is evicted.
        if (_attempts.Count <= MaxAddresses - EvictionBatchSize)
        {
            return;
        }

        // The dictionary holds more than 99000 entries here, so Min has values to work on; the
        // lowest-count tier is evicted first, so addresses with the most failures are kept
        // longest.
        var lowestFailureCount = _attempts.Values.Min(x => x.FailureCount);

        // Among lowest tier: evict the oldest
        var keysToRemove = _attempts
            .Where(x => x.Value.FailureCount == lowestFailureCount)
            .OrderBy(x => x.Value.LastFailureTimestamp)
            .Take(EvictionBatchSize)
            .Select(x => x.Key)
            .ToArray();

        foreach (var keyToRemove in keysToRemove)
        {
            _attempts.Remove(keyToRemove);
        }
    }

    private static TimeSpan GetLockoutDuration(byte failureCount)
    {
        if (failureCount <= 5)
        {
            return TimeSpan.Zero; // No Lockout up to 5 failures
        }

        double seconds = Math.Min(Math.Pow(2, failureCount - 6), 300); // 1s – 5min
        return TimeSpan.FromSeconds(seconds);
    }

    private static UInt128 CreateKey(string address)
    {
        Span<byte> bytes = stackalloc byte[32];
        SHA256.HashData(Encoding.UTF8.GetBytes(address), bytes);

        // The key is the first 16 bytes of the SHA-256 digest read big-endian, so addresses whose
        // truncated digests collide share one counter.
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt128BigEndian(bytes[..16]);
    }
}
