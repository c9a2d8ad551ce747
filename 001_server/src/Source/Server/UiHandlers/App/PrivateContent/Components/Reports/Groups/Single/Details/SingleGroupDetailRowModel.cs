/*
 * One detail row: the person and client, the group with its key and type, a title, and start, end
 * and duration.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.Details;

public record SingleGroupDetailRowModel(
    string DisplayName,
    string ClientName,
    string Group,
    string GroupKey,
    SingleGroupDetailsGroupType GroupType,
    string Title,
    DateTimeSeconds Start,
    DateTimeSeconds End,
    TimeSpanSeconds Duration);
