//  A stand-in for the Artificer API, the server that the launcher talks to,
//  so that the launcher can be tried on one machine.  It serves the launcher's
//  calls on http://localhost:5125/ from artificer.json, read at start, and
//  applies the admin actions to what it holds in memory.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

JsonNode data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "artificer.json")));

HttpListener listener = new HttpListener();
listener.Prefixes.Add("http://localhost:5125/");
listener.Start();
Console.WriteLine("Artificer API stand-in on http://localhost:5125/");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    HttpListenerRequest request = context.Request;
    string path = request.Url.AbsolutePath.Trim('/');
    int code = 200;
    JsonNode answer;

    if (request.HttpMethod == "POST" && path == "access/admin")
    {
        string body = new StreamReader(request.InputStream).ReadToEnd();
        System.Collections.Specialized.NameValueCollection form = HttpUtility.ParseQueryString(body);
        code = Admin(data["access/admin"], form["id"], form["action"], form["role"]);
        answer = code == 200 ? data["access/admin"] : null;
    }
    else if (request.HttpMethod == "GET" && path == "lobby")
        answer = Lobby(request.QueryString["host"]);
    else
        answer = request.HttpMethod == "GET" ? data[path] : null;

    if (answer == null && code == 200)
        code = 404;

    byte[] bytes = Encoding.UTF8.GetBytes(answer?.ToJsonString() ?? "");
    context.Response.StatusCode = code;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

//  The lobby of the game hosted by a_host, its waiting players from the
//  game's waiting names; ok false when no such game is listed.
JsonNode Lobby(string a_host)
{
    JsonNode game = data["games"]["games"].AsArray().FirstOrDefault(g => (string)g["hostId"] == a_host);
    if (game == null)
        return new JsonObject { ["ok"] = false };

    JsonArray waiting = new JsonArray();
    foreach (JsonNode name in game["waiting"]?.AsArray() ?? new JsonArray())
        waiting.Add(new JsonObject { ["name"] = name.DeepClone() });

    return new JsonObject {
        ["ok"] = true, ["state"] = game["state"]?.DeepClone(), ["name"] = game["name"]?.DeepClone(),
        ["hostName"] = game["hostName"]?.DeepClone(), ["waiting"] = waiting };
}

//  Applies one admin action; 400 when the id or the action is unknown.
int Admin(JsonNode a_admin, string a_id, string a_action, string a_role)
{
    JsonArray requests = a_admin["requests"].AsArray();
    JsonArray players = a_admin["players"].AsArray();
    JsonNode asked = requests.FirstOrDefault(r => (string)r["id"] == a_id);
    JsonNode player = players.FirstOrDefault(p => (string)p["id"] == a_id);

    switch (a_action)
    {
        case "grant" when asked != null:
            requests.Remove(asked);
            players.Add(new JsonObject {
                ["id"] = a_id, ["name"] = asked["name"]?.DeepClone(), ["steamId"] = asked["steamId"]?.DeepClone(),
                ["role"] = a_role, ["granted"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["revoked"] = false });
            return 200;
        case "deny" when asked != null:
            requests.Remove(asked);
            return 200;
        case "role" when player != null:
            player["role"] = a_role;
            return 200;
        case "revoke" or "restore" when player != null:
            player["revoked"] = a_action == "revoke";
            return 200;
        default:
            return 400;
    }
}
