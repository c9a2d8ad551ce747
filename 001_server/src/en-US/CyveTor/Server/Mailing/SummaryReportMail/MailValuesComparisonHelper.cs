/*
 * Compares two nullable struct values for the summary report mail, treating a missing value as
 * smaller than any present one.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

public static class MailValuesComparisonHelper
{
    public static ComparisonResult CompareValues<T>(this T? value1, T? value2)
        where T : struct, IComparable<T>
    {
        switch (value1, value2)
        {
            case (null, null):
                return ComparisonResult.Equal;
            // Example: null versus 5 gives Smaller, 5 versus null gives Bigger, and two nulls
            // count as Equal.
            case (null, not null):
                return ComparisonResult.Smaller;
            case (not null, null):
                return ComparisonResult.Bigger;
            default:
                {
                    // Only the sign of CompareTo matters, so any negative or positive result maps
                    // to Smaller or Bigger.
                    var comparison = value1.Value.CompareTo(value2.Value);
                    return comparison switch
                    {
                        < 0 => ComparisonResult.Smaller,
                        > 0 => ComparisonResult.Bigger,
                        _ => ComparisonResult.Equal
                    };
                }
        }
    }
}
