namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;


/// <summary>The outcome of validating an Entra ID token at the token endpoint.</summary>
public enum EntraTokenValidationStatus
{
	/// <summary>The token was not accepted: a signature or validity failure, or a lifetime restriction.</summary>
	InvalidToken,

	/// <summary>
	/// The token matched, but an attribute designated as required is absent because it was not
	/// configured at the tenant.
	/// </summary>
	MissingRequiredOptionalAttribute,

	/// <summary>The agreed workforce tenant listed neither this account's sign-in tenant nor its home tenant.</summary>
	WrongTenant,

	/// <summary>The account is a personal Microsoft account but personal accounts are not supported.</summary>
	PersonalAccountNotSupported,

	/// <summary>An account from the workforce tenant otherwise matched, but personal Microsoft accounts are not supported.</summary>
	WorkforceAndPersonalAccountsNotSupported,

	/// <summary>The token was acquired for an application in another organization.</summary>
	OtherOrganizationApplication,

	/// <summary>The token was acquired for a resource in another organization.</summary>
	OtherOrganizationResource,

	/// <summary>
	/// The signing keys could not be obtained, so the token's key cannot be resolved yet. This is
	/// operational rather than a judgement about the token.
	/// </summary>
	SigningKeysUnavailable,

	/// <summary>
	/// The tenant's metadata could not be read (its discovery document or issuer). Operational, and
	/// likewise distinct from a sign-in failure.
	/// </summary>
	MetadataUnavailable,

	/// <summary>The account is disabled or soft-deleted at the organization.</summary>
	AccountDisabled,

	/// <summary>The single-use state was not used: it had been presented already, was unknown, or had expired.</summary>
	InvalidState,

	/// <summary>Every condition was satisfied.</summary>
	Succeeded
}
