/*
 * MCP tool output shape, with both properties optional and described for the client.
 * CreateFromMediatorResponse copies Notes and TimelineTypes straight from the mediator response,
 * adding nothing and dropping nothing.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetTimelineAndSummaryTypes;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTimelineAndSummaryTypes;

public record GetTimelineAndSummaryTypesServerMcpResponse(
   [property: Description(
      "Result notes.")]
   string? Notes = null,
   [property: Description(
      "Timeline types including summary types for each timeline type, if any.")]
   TimelineTypeInfoModel[]? TimelineTypes = null)
{
   public static GetTimelineAndSummaryTypesServerMcpResponse CreateFromMediatorResponse(
      GetTimelineAndSummaryTypesForMcpResponse response)
   {
      return new GetTimelineAndSummaryTypesServerMcpResponse(
         response.Notes,
         response.TimelineTypes);
   }
}
