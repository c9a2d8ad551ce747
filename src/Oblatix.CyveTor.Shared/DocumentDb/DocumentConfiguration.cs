/*
 * Gives a fresh configuration for type T, ready for chained setters.
 */
namespace Oblatix.CyveTor.Shared.DocumentDb;

public static class DocumentConfiguration
{
    public static DocumentConfiguration<T> Create<T>() => new();
}
