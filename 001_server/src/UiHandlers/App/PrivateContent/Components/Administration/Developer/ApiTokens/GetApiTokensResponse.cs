/*
 * Carries the token models, already ordered newest first by the handler.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Developer.ApiTokens;

public record GetApiTokensResponse(ApiTokenModel[] Tokens);
