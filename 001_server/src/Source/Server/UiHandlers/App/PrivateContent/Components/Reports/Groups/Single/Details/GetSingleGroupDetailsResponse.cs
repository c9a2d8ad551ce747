/*
 * Result of the single-group detail query, holding its rows as an array.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.Details;

public record GetSingleGroupDetailsResponse(SingleGroupDetailRowModel[] Rows);
