namespace Oblatix.CyveTor.Shared.Client;

/// <summary>
/// The client context of the current request.
/// </summary>
public interface IClientContextAccessor
{
    ClientContext Context { get; set; }
}
