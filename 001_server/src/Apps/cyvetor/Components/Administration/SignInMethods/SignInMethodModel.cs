/*
 * One row in the sign-in methods admin list: per-method flags that the request handler computes,
 * plus an optional translated sync error.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods;

public record SignInMethodModel(
	string Type,
	bool Enabled,
	bool IsConfigured,
	bool IsOffered,
	bool HasSilentSignIn,
	bool IsDefault,
	bool CanRemoveDefault,
	bool IsDirectoryBacked,
	bool AutoCreateUsers,
	bool IsSignedInMethod,
	bool CanSyncNow,
	string? LastSyncErrorText);
