/*
 * Holds the effective authentication type, which can be written once. Value throws until it is
 * set; Set accepts one non-blank value atomically, and every later call throws.
 */
namespace Oblatix.CyveTor.Server.Authentication;

public class EffectiveAuthenticationType : IEffectiveAuthenticationTypeReader
{
	private string? _value;

	public string Value => _value ?? throw new InvalidOperationException("Effective authentication type has not been set.");

	public void Set(string value)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(value);

		if (Interlocked.CompareExchange(ref _value, value, null) != null)
		{
			throw new InvalidOperationException("Effective authentication type has already been set.");
		}
	}
}
