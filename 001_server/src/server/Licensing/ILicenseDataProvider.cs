/*
 * Declares resolving license data from a license name and key pair.
 */
using System.Reflection;

namespace Oblatix.CyveTor.Server.Licensing;

[Obfuscation(ApplyToMembers = true)]
internal interface ILicenseDataProvider
{
    LicenseData Get(string licenseName, string licenseKey);
}
