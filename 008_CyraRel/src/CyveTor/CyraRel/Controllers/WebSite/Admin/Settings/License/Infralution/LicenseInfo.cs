using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

/// <summary>
/// Derived <see cref="System.ComponentModel.License"/> class which exposes the decrypted data on the license
/// </summary>
internal class LicenseInfo : System.ComponentModel.License
{
    /// <summary>
    /// The key is kept exactly as passed to the constructor and is returned unchanged as
    /// LicenseKey.
    /// </summary>
    private readonly string _key;
    public override string LicenseKey { get { return _key; } }

    private readonly int _quantity;

    /// <summary>
    /// the License quantity this key is for
    /// </summary>
    public int Quantity { get { return _quantity; } }

    private readonly string _user;

    /// <summary>
    /// the License user this key is for
    /// </summary>
    public string User { get { return _user; } }

    /// <summary>
    /// Initialize a new instance
    /// </summary>
    /// <param name="key">the original license key</param>
    /// <param name="quantity">the license quantity data</param>
    /// <param name="user">the license user data</param>
    public LicenseInfo(string key, int quantity, string user)
        : base()
    {
        // All three values are stored without checks, so a null key or user, or a zero or negative
        // quantity, passes through as given.
        _key = key;
        _quantity = quantity;
        _user = user;
    }

    /// <summary>
    /// Dispose this license
    /// </summary>
    public override void Dispose()
    {
    }
}
