/*
 * Stored form of a token's creator: the creator's id and name.
 */
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public record ApiTokenCreatedByDocument(string Id, string Name);
