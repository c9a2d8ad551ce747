namespace Oblatix.CyveTor.Shared.Runtime;

/// <summary>
/// Where the code runs.
/// </summary>
public class RuntimeContext
{
    /// <summary>
    /// Whether this is the cloud service rather than a server on the customer's premises.
    /// </summary>
    public bool IsCloud { get; init; }
}
