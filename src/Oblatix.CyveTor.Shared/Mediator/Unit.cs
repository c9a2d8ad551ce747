namespace Oblatix.CyveTor.Shared.Mediator;

/// <summary>
/// The answer of a request that has nothing to answer.
/// </summary>
public readonly record struct Unit
{
    public static Unit Value => default;

    public static Unit Default => default;
}
