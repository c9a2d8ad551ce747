using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace CyraRel.Tests;

public class TeamsTests(MultiMethodServer fixture) : IClassFixture<MultiMethodServer>
{
    [Fact]
    public async Task A_team_made_by_the_administrator_is_among_its_members_teams()
    {
        var tokens = await MultiMethodServer.ReadTokensAsync(await fixture.RedeemCodeAsync(await fixture.AuthorizeAsync()));

        var saved = await PostAsync(tokens.AccessToken, "SaveTeamRequest",
            new { teamName = "Developers", selectedUsers = Array.Empty<string>(), selectedUserIds = new[] { 1 } });
        saved.EnsureSuccessStatusCode();

        var teams = await PostAsync(tokens.AccessToken, "GetUserTeamsRequest", new { userId = 1 });
        Assert.Contains("\"name\":\"Developers\"", await teams.Content.ReadAsStringAsync());
    }

    private Task<HttpResponseMessage> PostAsync(string accessToken, string requestName, object request) =>
        fixture.Server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "ui-api/requests/" + requestName)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) },
            Content = JsonContent.Create(request)
        });
}
