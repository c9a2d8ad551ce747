namespace Oblatix.CyveTor.Shared.Client;

/// <summary>
/// Holds the client context of one request; where the request set none, the client is taken to be in the server's
/// time zone.
/// </summary>
public class ClientContextAccessor(TimeProvider timeProvider) : IClientContextAccessor
{
    private ClientContext? _context;

    public ClientContext Context
    {
        get => _context ?? new ClientContext(timeProvider.GetLocalNow());
        set => _context = value;
    }
}
