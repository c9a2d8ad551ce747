/*
 * Keeps one pair of RSA keys, one for encryption and one for signing, for the life of the process.
 * It loads the pair from global app settings, or makes and stores a new pair when none is stored
 * or the stored value can't be read. InitializeAsync must finish before KeyPair is read. The
 * stored form is a JSON Web Key Set where each key is tagged by its Use, passed through
 * ProtectedSettingsSource on the way in and out.
 */
using Oblatix.CyveTor.Server.AppSettingsProviders;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;
using System.Security.Cryptography;
using System.Text.Json;
using Oblatix.CyveTor.Shared.AsyncHelpers;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class MultiMethodCredentialKeysStore(
	GlobalAppSettings settings,
	ILogger<MultiMethodCredentialKeysStore> logger)
{
	private readonly AsyncLock _lock = new();
	private MultiMethodCredentialKeys? _kp;
	/// <summary>
	/// Throws until InitializeAsync has set the pair.
	/// </summary>
	public MultiMethodCredentialKeys KeyPair => _kp ?? throw new InvalidOperationException("Key pair has not been initialized yet.");
	
    internal const string SettingsKey = "keys.authorizationServer";

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Once the pair is set, later callers return here without taking the lock.
        if (_kp != null)
            return;

        using var _ = await _lock.LockAsync(cancellationToken).ConfigureAwait(false);

        // Checked again under the lock, because a caller that was waiting may find the pair
        // already set by the one before it.
        if (_kp != null)
            return;

        var existing = settings.GetSnapshot().Get<string>(SettingsKey);
        if (existing != null)
        {
            try
            {
                _kp = Deserialize(existing);
                return;
            }
            catch (Exception ex)
            {
                // The new pair made below overwrites the unreadable stored value.
                logger.LogError(ex, "Failed to deserialize keypair, generating a new one...");
            }
        }

        var keyPair = Generate();

        // The pair is stored before _kp is set, so if storing throws, _kp stays null and the next
        // call tries again.
        await Store(keyPair, cancellationToken).ConfigureAwait(false);
        _kp = keyPair;
    }

    private static MultiMethodCredentialKeys Generate()
    {
        return new MultiMethodCredentialKeys(GenerateKey(), GenerateKey());
    }
    
    private static RsaSecurityKey GenerateKey()
    {
        var rsa = RSA.Create(2048);
        // The KeyId is the Base64url form of the SHA-256 hash of the public key, so it is 43
        // characters and stays the same for the same key.
        return new RsaSecurityKey(rsa) { KeyId = Base64UrlEncoder.Encode(SHA256.HashData(rsa.ExportRSAPublicKey())) };
    }

    private static MultiMethodCredentialKeys Deserialize(string json)
    {
        var jwk = JsonSerializer.Deserialize<JsonWebKeySet>(
            ProtectedSettingsSource.Decrypt(json), OpenIddictSerializer.Default.JsonWebKeySet).MustNotBeNull();

        // The encryption key goes first and the signing key second, the same order Generate uses.
        return new MultiMethodCredentialKeys(Convert(FindKey(jwk, MultiMethodKeyNames.Enc)), Convert(FindKey(jwk, MultiMethodKeyNames.Sig)));
    }

    private static JsonWebKey FindKey(JsonWebKeySet jwk, string usage)
    {
        // If more than one key has this Use, only the first is taken.
        var key = jwk.Keys.FirstOrDefault(x => x.Use == usage);
        if (key is null)
            throw new InvalidOperationException($"Key with usage '{usage}' not found in the given key pair.");
        return key;
    }

    private static RsaSecurityKey Convert(JsonWebKey key)
    {
        var rsa = RSA.Create();
        // The private parts must be present, as they are in keys written by Store.
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = Base64UrlEncoder.DecodeBytes(key.N),
            Exponent = Base64UrlEncoder.DecodeBytes(key.E),
            D = Base64UrlEncoder.DecodeBytes(key.D),
            P = Base64UrlEncoder.DecodeBytes(key.P),
            Q = Base64UrlEncoder.DecodeBytes(key.Q),
            DP = Base64UrlEncoder.DecodeBytes(key.DP),
            DQ = Base64UrlEncoder.DecodeBytes(key.DQ),
            InverseQ = Base64UrlEncoder.DecodeBytes(key.QI)
        });
        
        var secKey = new RsaSecurityKey(rsa);
        // Keeps the stored Kid rather than working it out again.
        secKey.KeyId = key.Kid;

        return secKey;
    }
    
    private async Task Store(MultiMethodCredentialKeys kp, CancellationToken cancellationToken)
    {
        var set = new JsonWebKeySet();
        set.Keys.Add(Convert(kp.EncryptionKey, MultiMethodKeyNames.Enc));
        set.Keys.Add(Convert(kp.SigningKey, MultiMethodKeyNames.Sig));
        var json = ProtectedSettingsSource.Encrypt(JsonSerializer.Serialize(set, OpenIddictSerializer.Default.JsonWebKeySet));

        using var updater = await settings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.Update(SettingsKey, json);
        // The new value is only saved once the commit runs.
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private static JsonWebKey Convert(RsaSecurityKey key, string usage)
    {
        var json = JsonWebKeyConverter.ConvertFromRSASecurityKey(key);
        // FindKey matches on this Use tag when the set is read back.
        json.Use = usage;
        return json;
    }
}
