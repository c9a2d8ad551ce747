/*
 * One meeting entry from Zoom's meeting list, with each property bound to the snake_case JSON
 * field named in its attribute. StartTime is the only value-typed property that may be null.
 */
using System;
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Zoom.DataAccess;

public record ZoomMeeting(
    [property: JsonPropertyName("uuid")] string? Uuid,
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("topic")] string? Topic,
    [property: JsonPropertyName("start_time")] DateTime? StartTime,
    [property: JsonPropertyName("duration")] int Duration,
    [property: JsonPropertyName("timezone")] string? Timezone,
    [property: JsonPropertyName("type")] MeetingType Type,
    [property: JsonPropertyName("agenda")] string? Agenda,
    [property: JsonPropertyName("join_url")] string? JoinUrl);
