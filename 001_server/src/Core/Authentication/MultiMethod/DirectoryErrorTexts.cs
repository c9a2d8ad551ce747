/*
 * Turns directory error keys and account status reasons into translated texts for display. The
 * constructor is private, so instances come only from LoadAsync, which reads one translation from
 * the cache. Every text method looks up keys through Text, which returns the key itself when no
 * translation exists. Error or reason values outside the known set are returned unchanged rather
 * than translated.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Translation of directory error keys and directory account status reasons.
/// </summary>
public class DirectoryErrorTexts
{
    private const string DirectoryErrorKeys = "administration.signInMethods.directoryErrors";

    private readonly Translation _translation;

    private DirectoryErrorTexts(Translation translation)
    {
        _translation = translation;
    }

    public static async Task<DirectoryErrorTexts> LoadAsync(TranslationCache translationCache, CancellationToken cancellationToken)
    {
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken)
            .ConfigureAwait(false);
        return new DirectoryErrorTexts(translation);
    }

    /// <summary>
    /// A null error means no failure, so the result is null. Otherwise the syncFailed template gets
    /// its {error} placeholder replaced by the directory error text.
    /// </summary>
    public string? SyncFailedText(string methodType, string? error)
    {
        return error is null ? null : Text("administration.signInMethods.syncFailed")
            .Replace("{error}", DirectoryErrorText(methodType, error));
    }

    public string? CannotBeAddedText(string methodType, string? error)
    {
        if (error is null)
        {
            return null;
        }

        // "notFound" has a method-specific message. For any method type other than "windows" or
        // "entra", the raw "notFound" is returned.
        if (error == "notFound")
        {
            return methodType switch
            {
                "windows" => Text("administration.users.windowsAccountNotFound"),
                "entra" => Text("administration.users.entraAccountNotFound"),
                _ => error,
            };
        }

        return Text("administration.users.accountCannotBeAdded")
            .Replace("{error}", DirectoryErrorText(methodType, error));
    }

    public string? AccountStatusText(string status, string? reason)
    {
        if (status != "blocked")
        {
            return null;
        }

        // A blocked status without a reason counts as notFound. For example, ("blocked", null)
        // gives the accountStatusReason.notFound text, while an unknown reason such as "locked" is
        // returned as is.
        var r = reason ?? "notFound";
        return r is "disabled" or "expired" or "notFound"
            ? Text($"administration.users.accountStatusReason.{r}")
            : r;
    }

    public string EntraConnectionTestText(string? error, string? errorText)
    {
        // For example, null gives "ok", "unreachable" stays "unreachable", and any other error
        // gives "failed". A null errorText fills {error} with an empty string.
        var kind = error is "unreadable" or "unreachable" ? error : error is null ? "ok" : "failed";
        return Text($"administration.signInMethods.entraConfiguration.connectionTest.{kind}")
            .Replace("{error}", errorText ?? "");
    }

    private string DirectoryErrorText(string methodType, string error)
    {
        // "unreadable" maps to a per-method key. An unknown method type, or any error other than
        // "unreachable", "failed" or "unreadable", leaves kind null, and the raw error is
        // returned.
        var kind = error switch
        {
            "unreachable" or "failed" => error,
            "unreadable" => methodType switch
            {
                "windows" => "unreadableWindows",
                "entra" => "unreadableEntra",
                _ => null,
            },
            _ => null,
        };

        return kind is null ? error : Text($"administration.signInMethods.directoryErrors.{kind}");
    }

    private string Text(string key)
    {
        // A missing key falls back to the key itself, so callers never get null from this method.
        return _translation.Mapper.GetValueOrDefault(key) ?? key;
    }
}
