using Microsoft.AspNetCore.Components;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;

/// <summary>
/// One setting on the setup overview: its title, current value and description, and what choosing it does (usually
/// opening the setting's page). With a <paramref name="ButtonText"/> only the button does it; a required setting
/// that is not set yet is shown as a warning.
/// </summary>
public record ConfigSummaryViewModel(
    string Title,
    string Value,
    string Description,
    string IconName,
    Action<NavigationManager> Action,
    string? ButtonText = null,
    bool IsRequired = false);
