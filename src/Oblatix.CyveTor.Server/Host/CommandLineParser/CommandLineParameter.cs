namespace Oblatix.CyveTor.Server.Host.CommandLineParser;

/// <summary>
/// A switch of the command line, such as <c>-u NAME</c> (with a value) or <c>-wait</c> (without).
/// </summary>
public class CommandLineParameter(string name, bool hasValue)
{
    public string Name { get; } = name;

    public bool HasValue { get; } = hasValue;
}
