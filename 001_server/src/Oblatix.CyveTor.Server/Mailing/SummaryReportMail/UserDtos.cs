/*
 * Plain data holders pairing a name with a whole-day count or an optional long value.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

public class UserNoOfDays
{
    public string Name { get; set; }
    public int NoOfDays { get; set; }
}

public class TopAchiever
{
    public string Name { get; set; }
    public long? Value { get; set; }
}
