/*
 * Calls the server's team and role pages with a bearer token from the shared MultiMethodServer
 * fixture. Each test first signs in by authorizing, redeeming the code and reading the tokens, and
 * then sends JSON bodies. Because the fixture's server is shared, teams saved by one test remain
 * for the other. SendAsync attaches the token and the optional JSON body. PostAsync sends a named
 * UI request, and ReadAsync also requires success and returns the body text.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace CyraRel.Tests;

public class TeamsTests(MultiMethodServer fixture) : IClassFixture<MultiMethodServer>
{
    [Fact]
    public async Task A_team_made_by_the_administrator_is_among_its_members_teams_until_its_members_are_cleared()
    {
        var tokens = await MultiMethodServer.ReadTokensAsync(await fixture.RedeemCodeAsync(await fixture.AuthorizeAsync()));

        // A new team has no teamId; its members are given by user id only, with no names.
        var saved = await PostAsync(tokens.AccessToken, "SaveTeamRequest",
            new { teamName = "Developers", selectedUsers = Array.Empty<string>(), selectedUserIds = new[] { 1 } });
        saved.EnsureSuccessStatusCode();

        var teams = await PostAsync(tokens.AccessToken, "GetUserTeamsRequest", new { userId = 1 });
        Assert.Contains("\"name\":\"Developers\"", await teams.Content.ReadAsStringAsync());

        // The id of the saved team is needed so the next save updates it instead of creating
        // another team.
        var teamId = JsonDocument.Parse(await teams.Content.ReadAsStringAsync()).RootElement.GetProperty("teams").EnumerateArray()
            .Single(t => t.GetProperty("name").GetString() == "Developers").GetProperty("teamId").GetInt32();
        (await PostAsync(tokens.AccessToken, "SaveTeamRequest",
            new { teamId, teamName = "Developers", selectedUsers = Array.Empty<string>(), selectedUserIds = Array.Empty<int>() })).EnsureSuccessStatusCode();
        // After the team is saved with an empty member list, user 1 no longer has it among its
        // teams.
        teams = await PostAsync(tokens.AccessToken, "GetUserTeamsRequest", new { userId = 1 });
        Assert.DoesNotContain("\"name\":\"Developers\"", await teams.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_roles_on_a_team_are_named_after_the_team()
    {
        var tokens = await MultiMethodServer.ReadTokensAsync(await fixture.RedeemCodeAsync(await fixture.AuthorizeAsync()));
        (await PostAsync(tokens.AccessToken, "SaveTeamRequest",
            new { teamName = "Testers", selectedUsers = Array.Empty<string>(), selectedUserIds = new[] { 1 } })).EnsureSuccessStatusCode();

        // The role list is turned into a map from role name to roleId for the lookups below.
        var roles = JsonDocument.Parse(await ReadAsync(tokens.AccessToken, HttpMethod.Get, "ui-api/roles")).RootElement
            .GetProperty("roleWithUsers").EnumerateArray()
            .ToDictionary(r => r.GetProperty("name").GetString()!, r => r.GetProperty("roleId").GetString()!);
        // The server-wide Content reader role keeps its plain name, while the team's roles are
        // prefixed with "Testers: ".
        Assert.Equal("Server:;2", roles["Content reader"]);
        // User 1 is assigned to both roles made for the team, found by name.
        foreach (var name in new[] { "Testers: Content reader", "Testers: Content editor" })
            await ReadAsync(tokens.AccessToken, HttpMethod.Post, "ui-api/roles/edit", new { roleId = roles[name], selectedUserIds = new[] { 1 } });

        var users = await ReadAsync(tokens.AccessToken, HttpMethod.Get, "ui-api/users");
        Assert.Contains("\"Testers: Content reader\"", users);
        Assert.Contains("\"Testers: Content editor\"", users);
    }

    private Task<HttpResponseMessage> PostAsync(string accessToken, string requestName, object request) =>
        SendAsync(accessToken, HttpMethod.Post, "ui-api/requests/" + requestName, request);

    private async Task<string> ReadAsync(string accessToken, HttpMethod method, string path, object? request = null)
    {
        var response = await SendAsync(accessToken, method, path, request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// With no request object the message has no content, so GET calls carry no body.
    /// </summary>
    private Task<HttpResponseMessage> SendAsync(string accessToken, HttpMethod method, string path, object? request) =>
        fixture.Server.Client.SendAsync(new HttpRequestMessage(method, path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) },
            Content = request == null ? null : JsonContent.Create(request)
        });
}
