namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave.LeaveSummary;

/// <summary>
/// The users' leave of the year.
/// </summary>
public record GetAnnualLeaveSummaryResponse(AnnualLeaveSummaryItemModel[] Items);
