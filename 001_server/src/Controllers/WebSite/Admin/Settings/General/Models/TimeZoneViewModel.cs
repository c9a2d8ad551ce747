/*
 * Describes a time zone choice by id and display name. SystemDefault builds the entry carrying the
 * reserved id, labelled with the translated system text and the system clock's zone name.
 */
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;

public record TimeZoneViewModel(string Id, string DisplayName)
{
    public const string SystemDefaultTimeZoneId = "";

    public static TimeZoneViewModel SystemDefault(Translation translation)
    {
        var systemDefaultText = $"({translation.Mapper.GetValueOrDefault("administration.general.system")})";
        return new TimeZoneViewModel(SystemDefaultTimeZoneId, $"{systemDefaultText} {Clock.System.TimeZone().DisplayName}");
    }
}
