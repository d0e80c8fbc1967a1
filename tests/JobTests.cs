/*
 * Tests the access key handler and the display models. A recording handler shows which requests
 * get the key header. JSON samples, read with the same serializer the window uses, pin the text
 * that games, lobby rows, worlds, admin rows, character cards and checks show and speak.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EnderalCoopLauncher;
using Xunit;

public class JobTests
{
    /// <summary>
    /// Records the last request it receives and answers with an empty response, so no request
    /// leaves the process.
    /// </summary>
    private class Keep : HttpMessageHandler
    {
        public HttpRequestMessage Last;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage a_request, CancellationToken a_token)
        {
            Last = a_request;
            return Task.FromResult(new HttpResponseMessage());
        }
    }

    /// <summary>
    /// Does the same deserialization as MainWindow.Read, but from a string instead of an HTTP body.
    /// </summary>
    private static T Read<T>(string a_json)
    {
        using (MemoryStream body = new MemoryStream(Encoding.UTF8.GetBytes(a_json)))
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(body);
    }

    [Fact]
    public async Task AccessKeyGoesToTheArtificerOnly()
    {
        Keep kept = new Keep();
        HttpClient client = new HttpClient(new AccessKeyHandler { InnerHandler = kept });

        // Key is static and shared, so the test sets it step by step and clears it at the end,
        // keeping its value from reaching other tests.
        AccessKeyHandler.Key = null;
        await client.GetAsync("https://artificer-api.example/access");
        Assert.False(kept.Last.Headers.Contains("X-Coop-Key"));

        AccessKeyHandler.Key = "k1";
        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "https://artificer-api.example/games");
        // A header already on the request is replaced rather than appended to, which is why
        // exactly one value, k1, is expected.
        request.Headers.Add("X-Coop-Key", "old");
        await client.SendAsync(request);
        Assert.Equal(new[] { "k1" }, kept.Last.Headers.GetValues("X-Coop-Key"));

        // A request to another host gets no header, even while a key is set.
        await client.GetAsync("https://elsewhere.example/games");
        Assert.False(kept.Last.Headers.Contains("X-Coop-Key"));
        AccessKeyHandler.Key = null;
    }

    [Fact]
    public void HostedGamesShowTheirState()
    {
        List<Game> games = Read<GameList>(
            "{\"games\":[{\"name\":\"Ark\",\"hostName\":\"Jespar\",\"access\":\"password\",\"players\":4,\"max\":4," +
            "\"solo\":true,\"state\":\"lobby\"},{\"name\":\"Wood\",\"access\":\"friends\",\"players\":1,\"max\":4,\"state\":\"playing\"}]}").games;

        // The first sample is full at 4 of 4, has password access and is solo, and each of these
        // shows in Count, Detail and Spoken.
        Assert.Equal("🔒  4/4", games[0].Count);
        Assert.Equal("by Jespar  ·  Solo Protagonist  ·  full", games[0].Detail);
        Assert.Equal("Ark, hosted by Jespar, 4 of 4 players, password, Solo Protagonist, full", games[0].Spoken);
        Assert.True(games[0].NotStarted);

        Assert.Equal("1/4", games[1].Count);
        // With no hostName the detail falls back to "someone", and friends access reads "friends
        // only".
        Assert.Equal("by someone  ·  friends only", games[1].Detail);
        // A game in the playing state is not NotStarted.
        Assert.False(games[1].NotStarted);
    }

    [Fact]
    public void LobbyListsWaitingPlayersAndWorldsSayPicked()
    {
        LobbyReply reply = Read<LobbyReply>(
            "{\"ok\":true,\"name\":\"Ark\",\"hostName\":\"Jespar\",\"waiting\":[{\"name\":\"Yero\"},{\"name\":\"Esme\",\"character\":\"Calia\"}]}");

        // A waiting row without a character prints the name alone.
        Assert.Equal("Yero", reply.waiting[0].ToString());
        Assert.Equal("Esme  ·  Calia", reply.waiting[1].ToString());
        Assert.Equal("World Ark", new World { name = "Ark" }.Spoken);
        Assert.Equal("World Ark, picked", new World { name = "Ark", Picked = true }.Spoken);
    }

    [Fact]
    public void AccessAdminRowsNameTheirActions()
    {
        AccessRequestRow request = new AccessRequestRow { name = "Yero", suggested = "qa", note = "friend" };
        // A suggested role of qa is titled QA tester, and a missing steamId reads "no Steam ID".
        Assert.Equal("Yero  ·  QA tester", request.Title);
        Assert.StartsWith("no Steam ID  ·  ", request.Detail);
        Assert.EndsWith("  ·  friend", request.Detail);

        AccessPlayerRow qa = new AccessPlayerRow { name = "Esme", role = "qa", revoked = true };
        Assert.Equal("Esme  ·  QA  ·  revoked", qa.Title);
        // The offered actions are the opposite of the current state: a revoked qa player is
        // offered Make player and Restore.
        Assert.Equal("Make player", qa.RoleAction);
        Assert.Equal("Restore", qa.RevokeAction);

        AccessPlayerRow player = new AccessPlayerRow { name = "Jespar", role = "player" };
        Assert.Equal("Jespar  ·  Player", player.Title);
        Assert.Equal("Make QA", player.RoleAction);
        Assert.Equal("Revoke", player.RevokeAction);
    }

    [Fact]
    public void CharacterCardsSayWhoHosts()
    {
        Assert.Equal("New character Calia, Mage", new CharacterCard { IsNew = true, Name = "Calia", Build = "Mage" }.Spoken);

        CharacterCard card = new CharacterCard {
            Save = "Save1", Name = "Calia", Level = "Level 5", Build = "Mage", Where = "Ark", Host = "Jespar" };
        // HostOnline is set after construction, as LoadGames does once the games are known.
        card.HostOnline = true;
        Assert.Equal("Last host: Jespar  ·  hosting now", card.Joined);
        Assert.Equal("Calia, Level 5, Mage, Ark, Last host: Jespar  ·  hosting now", card.Spoken);

        CharacterCard menu = Characters.MainMenu();
        Assert.Equal("", menu.Joined);
        Assert.Equal("Start at the main menu", menu.Spoken);
    }

    [Fact]
    public void ChecksMarkTheirResult()
    {
        Assert.Equal("✓", new CheckItem { Ok = true }.Mark);
        Assert.Equal("✕", new CheckItem { Ok = false }.Mark);
        // A check whose Ok was never set gets an empty mark, which is different from the cross
        // shown for false.
        Assert.Equal("", new CheckItem().Mark);
    }
}
