/*
 * Throttles password sign-in attempts per address, with all state guarded by one lock. Each
 * address maps to a hashed key, the time of its last failure and a failure count. From the sixth
 * failure, further attempts are refused for a delay that doubles up to five minutes. Entries
 * expire 30 minutes after their last failure; they are removed when read, by a sweep every 10
 * minutes, or by eviction once 100,000 addresses are stored. When no stored hash exists, the
 * password is still checked against a dummy hash, so an unknown account costs the same hashing
 * work as a known one.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;

using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;

public class PasswordSignInAttemptLimiter : ICacheThings
{
    public static readonly TimeSpan EntryLifetime = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(10);
    public const int MaxAddresses = 100_000;
    public const int EvictionBatchSize = 1_000;

    private readonly System.Threading.Lock _sync = new();
    private readonly Dictionary<UInt128, AttemptEntry> _attempts = new();
    private readonly TimeProvider _timeProvider;
    private readonly PasswordHasher _passwordHasher;
    private readonly string _dummyHash;
    private long? _lastCleanupTimestamp;

    public PasswordSignInAttemptLimiter(TimeProvider timeProvider, PasswordHasher passwordHasher)
    {
        _timeProvider = timeProvider;
        _passwordHasher = passwordHasher;
        // The dummy hash is built from 32 random bytes, so no chosen password is expected to
        // verify against it.
        _dummyHash = passwordHasher.HashPassword(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
    }

    public PasswordAttemptResult VerifyPassword(string address, string password, Func<string?> getPasswordHash)
    {
        lock (_sync)
        {
            var key = CreateKey(address);
            var currentTimestamp = _timeProvider.GetTimestamp();
            // On the first call the timestamp is set to now, so the elapsed time is zero and no
            // sweep runs until 10 minutes have passed.
            if (_timeProvider.GetElapsedTime(_lastCleanupTimestamp ??= currentTimestamp, currentTimestamp) >= CleanupInterval)
            {
                RemoveExpiredEntries(currentTimestamp);
            }

            var activeEntry = GetActiveEntry(key, currentTimestamp);
            // For example, with 7 failures the delay is 2 seconds. A retry inside that window
            // returns early, without calling getPasswordHash and without changing the entry.
            if (activeEntry is { } entry &&
                _timeProvider.GetElapsedTime(entry.LastFailureTimestamp, currentTimestamp) <
                GetLockoutDuration(entry.FailureCount))
            {
                return PasswordAttemptResult.TooManyAttempts;
            }

            // The callback runs while the lock is held.
            var expectedHash = getPasswordHash();
            var passwordResult = _passwordHasher.VerifyHashedPassword(expectedHash ?? _dummyHash, password ?? "");
            // Success needs a real stored hash and a non-empty password. It leaves any failure
            // record in place; only Clear removes it.
            if (passwordResult != Microsoft.AspNetCore.Identity.PasswordVerificationResult.Failed &&
                expectedHash != null &&
                !string.IsNullOrEmpty(password))
            {
                return passwordResult == Microsoft.AspNetCore.Identity.PasswordVerificationResult.SuccessRehashNeeded
                    ? PasswordAttemptResult.VerifiedRehashNeeded
                    : PasswordAttemptResult.Verified;
            }

            var failureCount = (byte)1;
            if (activeEntry != null)
            {
                // The cap of 15 keeps the byte from overflowing; at that count the lockout is
                // already at its five-minute limit.
                failureCount = (byte)Math.Min(activeEntry.Value.FailureCount + 1, 15);
            }
            else if (_attempts.Count == MaxAddresses)
            {
                MakeRoom(currentTimestamp);
            }

            // Overwriting the entry restarts both its lockout window and its 30-minute lifetime
            // from this failure.
            _attempts[key] = new AttemptEntry(currentTimestamp, failureCount);
            return PasswordAttemptResult.InvalidCredentials;
        }
    }

    public void Clear(string address)
    {
        lock (_sync)
        {
            _attempts.Remove(CreateKey(address));
        }
    }

    public void InvalidateCache()
    {
        lock (_sync)
        {
            _attempts.Clear();
            // Resetting the timestamp makes the next call restart the 10-minute sweep clock.
            _lastCleanupTimestamp = null;
        }
    }

    private AttemptEntry? GetActiveEntry(UInt128 key, long currentTimestamp)
    {
        if (!_attempts.TryGetValue(key, out var entry))
        {
            return null;
        }

        // An entry exactly 30 minutes old counts as expired and is removed here.
        if (_timeProvider.GetElapsedTime(entry.LastFailureTimestamp, currentTimestamp) < EntryLifetime)
        {
            return entry;
        }

        _attempts.Remove(key);
        return null;
    }

    private void RemoveExpiredEntries(long currentTimestamp)
    {
        var expiredKeys = _attempts
            .Where(attempt => _timeProvider.GetElapsedTime(attempt.Value.LastFailureTimestamp, currentTimestamp) >= EntryLifetime)
            .Select(attempt => attempt.Key)
            .ToArray();

        foreach (var key in expiredKeys)
        {
            _attempts.Remove(key);
        }

        _lastCleanupTimestamp = currentTimestamp;
    }

    private void MakeRoom(long currentTimestamp)
    {
        RemoveExpiredEntries(currentTimestamp);
        // If the sweep leaves at most 99,000 entries, nothing more is evicted.
        if (_attempts.Count <= MaxAddresses - EvictionBatchSize)
        {
            return;
        }

        // Only entries sharing the lowest failure count are evicted, oldest first, so fewer than
        // 1,000 may go. At least one always goes, because the dictionary is full.
        var lowestFailureCount = _attempts.Values.Min(entry => entry.FailureCount);
        var keys = _attempts
            .Where(attempt => attempt.Value.FailureCount == lowestFailureCount)
            .OrderBy(attempt => attempt.Value.LastFailureTimestamp)
            .Take(EvictionBatchSize)
            .Select(attempt => attempt.Key)
            .ToArray();

        foreach (var key in keys)
        {
            _attempts.Remove(key);
        }
    }

    private static TimeSpan GetLockoutDuration(byte failureCount)
    {
        // Counts 1 to 5 give no delay; 6 gives 1 s, 10 gives 16 s, and 15 gives 512 s, capped to
        // 300 s.
        if (failureCount <= 5)
        {
            return TimeSpan.Zero;
        }

        return TimeSpan.FromSeconds(
            Math.Min(
                Math.Pow(2, failureCount - 6),
                TimeSpan.FromMinutes(5).TotalSeconds));
    }

    private static UInt128 CreateKey(string address)
    {
        Span<byte> hash = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(Encoding.UTF8.GetBytes(address), hash);
        // The key is the first 16 bytes of the SHA-256 hash of the UTF-8 address, read big-endian.
        // Addresses are compared exactly, including case.
        return BinaryPrimitives.ReadUInt128BigEndian(hash[..(sizeof(ulong) * 2)]);
    }
}

/// <summary>
/// Stored per hashed address by the limiter.
/// </summary>
public readonly record struct AttemptEntry(long LastFailureTimestamp, byte FailureCount);
