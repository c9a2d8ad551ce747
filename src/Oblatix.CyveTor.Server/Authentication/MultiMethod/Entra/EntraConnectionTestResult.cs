namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

/// <summary>
/// The outcome of testing an Entra configuration against Microsoft: <see cref="Ok"/>, or the directory sync error
/// (see <see cref="Providers.DirectorySyncErrors"/>) with the text that explains it.
/// </summary>
public sealed record EntraConnectionTestResult(string? Error, string? ErrorText)
{
    public static EntraConnectionTestResult Ok { get; } = new(null, null);
}
