/*
 * One page of the meeting list: the total page count and that page's meetings.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Zoom.DataAccess;

public record ZoomMeetingResponse(
    [property: JsonPropertyName("page_count")] int PageCount,
    [property: JsonPropertyName("meetings")] ZoomMeeting[] Meetings);
