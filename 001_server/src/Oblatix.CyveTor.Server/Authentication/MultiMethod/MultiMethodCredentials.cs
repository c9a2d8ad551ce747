/*
 * Loads or creates the two RSA keys, one for signing and one for encryption, that the
 * authorization server uses, and holds them in memory. InitializeAsync first reads the encrypted
 * key set from the global settings. If no key set is stored, or the stored one can't be read, it
 * generates two new 2048-bit keys, saves them as an encrypted JSON Web Key Set and only then
 * caches them. Keys throws until InitializeAsync has completed, so the startup service must call
 * it before any request uses the keys.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// The server's own token signing and encryption material used by the MultiMethod authorization server. The keys
/// are persisted in the encrypted global application settings so sessions survive restarts.
/// </summary>
[Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
public class MultiMethodCredentials
{
    internal const string SettingsKey = "keys.authorizationServer";

    /// <summary>
    /// Serializes initialization so that concurrent callers can't each generate and save a
    /// different key set.
    /// </summary>
    private readonly AsyncLock _asyncLock = new();
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<MultiMethodCredentials> _logger;
    /// <summary>
    /// Null until InitializeAsync succeeds, and assigned only after a successful load or save.
    /// </summary>
    private MultiMethodCredentialKeys? _keys;

    public MultiMethodCredentials(GlobalAppSettings appSettings, ILogger<MultiMethodCredentials> logger)
    {
        _appSettings = appSettings;
        _logger = logger;
    }

    public MultiMethodCredentialKeys Keys => _keys ?? throw new InvalidOperationException($"MultiMethod credentials are not initialized — {nameof(MultiMethodCredentialsStartupService)} must run first.");

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Fast path that skips the lock once the keys are already set.
        if (_keys != null)
            return;

        using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
        {
            // Checks again under the lock, because another caller may have finished while this one
            // was waiting.
            if (_keys != null)
                return;

            var state = _appSettings.GetSnapshot().Get<string>(SettingsKey);
            if (state != null)
            {
                try
                {
                    _keys = Load(state);
                    return;
                }
                catch (Exception ex)
                {
                    // A failure to decrypt, parse or find either key falls through to generation,
                    // and the new keys then overwrite the stored state.
                    _logger.LogError(ex, "Error reading the MultiMethod credentials state. Credentials will be regenerated.");
                }
            }

            var keys = Generate();
            // The keys are saved before _keys is assigned, so if saving throws, Keys stays unset
            // and the next call tries again.
            await SaveAsync(keys, cancellationToken).ConfigureAwait(false);
            _keys = keys;
        }
    }

    private static MultiMethodCredentialKeys Generate() => new(CreateSecurityKey(), CreateSecurityKey());

    private static RsaSecurityKey CreateSecurityKey()
    {
        var rsa = RSA.Create(2048);
        // The key id is the Base64url SHA-256 of the exported public key, so it is fixed for a
        // given key and is restored from Kid on load.
        return new RsaSecurityKey(rsa) { KeyId = Base64UrlEncoder.Encode(SHA256.HashData(rsa.ExportRSAPublicKey())) };
    }

    private static MultiMethodCredentialKeys Load(string state)
    {
        var keySet = JsonSerializer.Deserialize(EncryptionHelper.Decrypt(state), OpenIddictSerializer.Default.JsonWebKeySet).MustNotBeNull();
        // Each key is found by its use value rather than its position in the set, and the first
        // matching key wins.
        return new(ToRsaSecurityKey(KeyByUse(keySet, JsonWebKeyUseNames.Sig)), ToRsaSecurityKey(KeyByUse(keySet, JsonWebKeyUseNames.Enc)));
    }

    private static JsonWebKey KeyByUse(JsonWebKeySet keySet, string use) =>
        keySet.Keys.FirstOrDefault(key => key.Use == use) ?? throw new InvalidOperationException($"The stored key set has no '{use}' key.");

    private static RsaSecurityKey ToRsaSecurityKey(JsonWebKey key)
    {
        var rsa = RSA.Create();
        // The private parameters are imported as well, so the restored keys can still sign and
        // decrypt.
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = Base64UrlEncoder.DecodeBytes(key.N),
            Exponent = Base64UrlEncoder.DecodeBytes(key.E),
            D = Base64UrlEncoder.DecodeBytes(key.D),
            P = Base64UrlEncoder.DecodeBytes(key.P),
            Q = Base64UrlEncoder.DecodeBytes(key.Q),
            DP = Base64UrlEncoder.DecodeBytes(key.DP),
            DQ = Base64UrlEncoder.DecodeBytes(key.DQ),
            InverseQ = Base64UrlEncoder.DecodeBytes(key.QI),
        });

        return new RsaSecurityKey(rsa) { KeyId = key.Kid };
    }

    private async Task SaveAsync(MultiMethodCredentialKeys keys, CancellationToken cancellationToken)
    {
        var keySet = new JsonWebKeySet();
        keySet.Keys.Add(ToJsonWebKey(keys.SigningKey, JsonWebKeyUseNames.Sig));
        keySet.Keys.Add(ToJsonWebKey(keys.EncryptionKey, JsonWebKeyUseNames.Enc));

        var state = EncryptionHelper.Encrypt(JsonSerializer.Serialize(keySet, OpenIddictSerializer.Default.JsonWebKeySet));

        using var writer = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        writer.Update(SettingsKey, state, UpdateOptions.Encrypted);
        await writer.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private static JsonWebKey ToJsonWebKey(RsaSecurityKey key, string use)
    {
        var jsonKey = JsonWebKeyConverter.ConvertFromRSASecurityKey(key);
        // Tags each key with its purpose so that Load can find it again through KeyByUse.
        jsonKey.Use = use;
        return jsonKey;
    }
}
