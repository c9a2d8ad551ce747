/*
 * Lists license kinds: Trial has value zero, Professional one.
 */
using System.Reflection;

namespace Oblatix.CyveTor.Server.Licensing;

[Obfuscation(ApplyToMembers = true)]
internal enum LicenseType
{
    Trial,
    Professional
}
