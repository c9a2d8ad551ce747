/*
 * Collects all scheduled meetings by walking the paged listing from page 1 until the reported page
 * count is reached.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyveTor.Server.Plugins.Zoom.DataAccess;

public class DataProvider
{
    private readonly DataAccessApi _dataAccessApi;

    public DataProvider(DataAccessApi dataAccessApi)
    {
        _dataAccessApi = dataAccessApi;
    }

    public async Task<ZoomMeeting[]> GetMeetings()
    {
        var meetingsDtoList = new List<ZoomMeeting>();

        var newPage = 1;
        int totalPageCount;
        do
        {
            var response = await _dataAccessApi.DoGetScheduledMeetingsAsync(newPage).ConfigureAwait(false);
            // A null page makes the whole call return null, dropping pages already read.
            if (response == null)
                return null;
            // Example: PageCount 3 fetches pages 1, 2 and 3, while PageCount 0 still fetches page
            // 1 once.
            totalPageCount = response.PageCount;
            newPage++;
            meetingsDtoList.AddRange(response.Meetings);
        } while (newPage <= totalPageCount);

        return meetingsDtoList
            .DistinctBy(x => x.Id)
            .ToArray();
    }
}
