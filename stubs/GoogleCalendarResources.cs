// Stand-in for Google.Apis.Calendar.v3 (the Google Calendar API v3 client), which is not on the NuGet registry:
// the calendar list, events and colors resources with the requests the Google Calendar plugin makes.
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3;

/// <summary>
/// The signed-in user's calendar list.
/// </summary>
public class CalendarListResource(IClientService service)
{
    public virtual GetRequest Get(string calendarId) => new(service, calendarId);

    public virtual ListRequest List() => new(service);

    /// <summary>
    /// A calendar of the user's calendar list.
    /// </summary>
    public class GetRequest : CalendarBaseServiceRequest<CalendarListEntry>
    {
        public GetRequest(IClientService service, string calendarId) : base(service)
        {
            CalendarId = calendarId;
            InitParameters();
        }

        [RequestParameter("calendarId", RequestParameterType.Path)]
        public virtual string CalendarId { get; }

        public override string MethodName => "get";
        public override string HttpMethod => "GET";
        public override string RestPath => "users/me/calendarList/{calendarId}";

        protected override void InitParameters()
        {
            base.InitParameters();
            AddParameter("calendarId", "path", true);
        }
    }

    /// <summary>
    /// A page of the user's calendar list.
    /// </summary>
    public class ListRequest : CalendarBaseServiceRequest<CalendarList>
    {
        public ListRequest(IClientService service) : base(service) => InitParameters();

        [RequestParameter("pageToken", RequestParameterType.Query)]
        public virtual string? PageToken { get; set; }

        public override string MethodName => "list";
        public override string HttpMethod => "GET";
        public override string RestPath => "users/me/calendarList";

        protected override void InitParameters()
        {
            base.InitParameters();
            AddParameter("pageToken", "query");
        }
    }
}

/// <summary>
/// The events of a calendar.
/// </summary>
public class EventsResource(IClientService service)
{
    public virtual ListRequest List(string calendarId) => new(service, calendarId);

    /// <summary>
    /// A page of a calendar's events, optionally within a time range.
    /// </summary>
    public class ListRequest : CalendarBaseServiceRequest<Events>
    {
        public ListRequest(IClientService service, string calendarId) : base(service)
        {
            CalendarId = calendarId;
            InitParameters();
        }

        /// <summary>
        /// The order of the events; by start time only where <see cref="SingleEvents"/> expands recurring events.
        /// </summary>
        public enum OrderByEnum
        {
            [StringValue("startTime")] StartTime,
            [StringValue("updated")] Updated
        }

        [RequestParameter("calendarId", RequestParameterType.Path)]
        public virtual string CalendarId { get; }

        [RequestParameter("timeMin", RequestParameterType.Query)]
        public virtual string? TimeMinRaw { get; private set; }

        [RequestParameter("timeMax", RequestParameterType.Query)]
        public virtual string? TimeMaxRaw { get; private set; }

        [RequestParameter("singleEvents", RequestParameterType.Query)]
        public virtual bool? SingleEvents { get; set; }

        [RequestParameter("orderBy", RequestParameterType.Query)]
        public virtual OrderByEnum? OrderBy { get; set; }

        [RequestParameter("pageToken", RequestParameterType.Query)]
        public virtual string? PageToken { get; set; }

        public virtual DateTimeOffset? TimeMinDateTimeOffset
        {
            get => TimeMinRaw is null ? null : DateTimeOffset.Parse(TimeMinRaw);
            set => TimeMinRaw = value?.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz");
        }

        public virtual DateTimeOffset? TimeMaxDateTimeOffset
        {
            get => TimeMaxRaw is null ? null : DateTimeOffset.Parse(TimeMaxRaw);
            set => TimeMaxRaw = value?.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz");
        }

        public override string MethodName => "list";
        public override string HttpMethod => "GET";
        public override string RestPath => "calendars/{calendarId}/events";

        protected override void InitParameters()
        {
            base.InitParameters();
            AddParameter("calendarId", "path", true);
            AddParameter("timeMin", "query");
            AddParameter("timeMax", "query");
            AddParameter("singleEvents", "query");
            AddParameter("orderBy", "query");
            AddParameter("pageToken", "query");
        }
    }
}

/// <summary>
/// The color palettes of calendars and events.
/// </summary>
public class ColorsResource(IClientService service)
{
    public virtual GetRequest Get() => new(service);

    /// <summary>
    /// The color definitions.
    /// </summary>
    public class GetRequest : CalendarBaseServiceRequest<Colors>
    {
        public GetRequest(IClientService service) : base(service) => InitParameters();

        public override string MethodName => "get";
        public override string HttpMethod => "GET";
        public override string RestPath => "colors";
    }
}
