/*
 * Pairs an offered authentication method's type string with the descriptor that describes it.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public record OfferedAuthMethodDescriptor(string Type, AuthMethodDescriptor Descriptor);
