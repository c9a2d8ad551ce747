// Stand-in for Google.Apis.Calendar.v3 (the Google Calendar API v3 client), which is not on the NuGet registry:
// the service with the members the Google Calendar plugin calls, built on Google.Apis 1.78.0 like the real client.
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3;

/// <summary>
/// The Google Calendar API v3 (<c>https://www.googleapis.com/calendar/v3/</c>; <see cref="BaseClientService.Initializer.BaseUri"/> overrides it).
/// </summary>
public class CalendarService : BaseClientService
{
    public CalendarService(Initializer initializer) : base(initializer)
    {
        BaseUri = GetEffectiveUri(BaseUriOverride, "https://www.googleapis.com/calendar/v3/");
        CalendarList = new CalendarListResource(this);
        Events = new EventsResource(this);
        Colors = new ColorsResource(this);
    }

    public override IList<string> Features => [];
    public override string Name => "calendar";
    public override string BaseUri { get; }
    public override string BasePath => "calendar/v3/";

    public virtual CalendarListResource CalendarList { get; }
    public virtual EventsResource Events { get; }
    public virtual ColorsResource Colors { get; }
}

/// <summary>
/// A Google Calendar API request, answered in JSON.
/// </summary>
public abstract class CalendarBaseServiceRequest<TResponse>(IClientService service) : ClientServiceRequest<TResponse>(service)
{
    protected void AddParameter(string name, string type, bool isRequired = false) =>
        RequestParameters.Add(name, new Parameter { Name = name, IsRequired = isRequired, ParameterType = type });
}
