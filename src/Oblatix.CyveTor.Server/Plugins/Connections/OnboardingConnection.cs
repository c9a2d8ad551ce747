namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// A connection the onboarding offers: what it is and the action that sets it up.
/// </summary>
public record OnboardingConnection(string Name, string Description, string IconName, ConnectionAction Action);
