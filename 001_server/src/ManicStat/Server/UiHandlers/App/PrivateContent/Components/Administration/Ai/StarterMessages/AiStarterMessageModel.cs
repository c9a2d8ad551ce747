/*
 * One starter-message row as shown to administrators, system or user-defined.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.StarterMessages;

public record AiStarterMessageModel(string Id, string Title, string Instructions, bool IsSystem, bool Enabled);
