/*
 * Shapes hour totals into table rows for an analytics tag view. A header generator fixes the
 * column titles up front, taken either from a given list of users or from the day or month buckets
 * of a date range. CreateTagData then adds each keyed hour value into the column whose title
 * matches and formats every cell with two decimals. TagsResult carries the resulting rows with
 * their titles and parent names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

public class TagsResult
{
    public TagData[] TagDatas { get; set; }
    public string[] Titles { get; set; }
    public string[] Parents { get; set; }

    public string ParentsTextWithTrailingComma
    {
        get
        {
            if (Parents.Length == 0)
            {
                return "";
            }

            // Parents must not be null; ['a','b'] gives 'a,b,' here, while ParentsText gives
            // 'a,b'.
            return string.Join(",", Parents) + ",";
        }
    }

    public string ParentsText
    {
        get
        {
            if (Parents.Length == 0)
            {
                return "";
            }

            return string.Join(",", Parents);
        }
    }
}

public class UserHeaderGenerator : IHeaderGenerator<string>
{
    public string[] Titles { get; set; }

    public UserHeaderGenerator(string[] users)
    {
        Titles = users;
    }

    private int GetIndex(string user)
    {
        return Array.IndexOf(Titles, user);
    }

    public TagData CreateTagData(string title, Dictionary<string, double> usersWithHours)
    {
        var values = new double[Titles.Length];

        // Every key must appear in Titles, because an unknown user gives index -1 and the array
        // access throws.
        foreach (var user in usersWithHours)
        {
            values[GetIndex(user.Key)] += user.Value;
        }

        return new TagData
        {
            Title = title,
            Values = values.Select(v => v.ToString("F2")).ToArray()
        };
    }
}

public class DatetimeHeaderGenerator : IHeaderGenerator<DateTime>
{
    private readonly DateTime _start;
    private readonly DateTime _end;
    private readonly SumBy _sumBy;

    public string[] Titles { get; set; }

    public DatetimeHeaderGenerator(DateTime start, DateTime end, SumBy sumBy)
    {
        _start = start;
        _end = end;
        _sumBy = sumBy;

        InitializeTitles();
    }

    private int GetIndex(DateTime date)
    {
        return Array.IndexOf(Titles, GetTitle(date));
    }

    private void InitializeTitles()
    {
        var beginingDate = _start;
        string prevTitle = null;

        var filteredDatesList = new List<string>();
        // Walks the range one day at a time, including _end, and keeps a title only when it
        // differs from the previous one. Under Month, a range from November into February of the
        // next year yields 11.Y, 12.Y, 1.Y+1 and 2.Y+1.
        for (var day = beginingDate; day <= _end; day = day.AddDays(1))
        {
            if (prevTitle != GetTitle(day))
            {
                prevTitle = GetTitle(day);
                filteredDatesList.Add(prevTitle);
            }
        }

        Titles = filteredDatesList.ToArray();
    }

    private string GetTitle(DateTime date)
    {
        switch (_sumBy)
        {
            case SumBy.Day:
                // Day titles use the full default DateTime string, time included, so a key matches
                // a column only if its time of day equals that of _start.
                return date.ToString();
            case SumBy.Month:
                return _start.Year == _end.Year ? date.Month.ToString() : $"{date.Month}.{date.Year}";
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    public TagData CreateTagData(string title, Dictionary<DateTime, double> daysWithHours)
    {
        var values = new double[Titles.Length];

        foreach (var user in daysWithHours)
        {
            values[GetIndex(user.Key)] += user.Value;
        }

        return new TagData
        {
            Title = title,
            Values = values.Select(v => v.ToString("F2")).ToArray()
        };
    }
}

public class TagData
{
    public string Title { get; set; }
    public string[] Values { get; set; }
}
