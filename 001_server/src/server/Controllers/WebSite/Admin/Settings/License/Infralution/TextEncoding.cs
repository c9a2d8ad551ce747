/*
 * Lists the two text encodings, Hex with value zero and Base32 one.
 */
using System.Reflection;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

[Obfuscation(ApplyToMembers = false)]
internal enum TextEncoding
{
    Hex,
    Base32
}
