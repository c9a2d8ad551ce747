namespace Oblatix.CyveTor.Server.Setup;

/// <summary>
/// Tells what a setup page is busy with while it shows its loading state.
/// </summary>
public record LoadingContextChanged(string? Text);
