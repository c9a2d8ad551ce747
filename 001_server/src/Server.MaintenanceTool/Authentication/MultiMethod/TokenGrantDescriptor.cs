/*
 * Record holding only a grant type string, compared by value.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public record TokenGrantDescriptor(string GrantType);
