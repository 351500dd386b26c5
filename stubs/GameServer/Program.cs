// Stand-in for the game's server (not the real one): an ASP.NET Core minimal API that keeps what it
// is sent in memory (accounts it registered, tokens it issued, settings, scores, archived games,
// awards granted for solves, mailbox items) and answers the routes the game's client classes call.
// Start: dotnet run --project stubs/GameServer -- --urls http://127.0.0.1:PORT
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var store = new Store();

app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine(ctx.Request.Method + " " + ctx.Request.Path + ctx.Request.QueryString + " -> " + ctx.Response.StatusCode);
});

app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

app.MapPost("/auth/register", (JsonObject body) =>
{
    string name = (string)body["username"], password = (string)body["password"];
    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(password))
        return Results.BadRequest(new { detail = "user name and password are needed" });
    lock (store)
    {
        if (store.Users.Any(u => u.Username == name))
            return Results.Conflict(new { detail = "user name taken" });
        var user = new User { Id = store.Users.Count + 1, Username = name, Password = password };
        store.Users.Add(user);
        return Results.Ok(store.Issue(user));
    }
});

app.MapPost("/auth/login", (JsonObject body) =>
{
    lock (store)
    {
        User user = store.Users.FirstOrDefault(u => u.Username == (string)body["username"] && u.Password == (string)body["password"]);
        return user == null ? Results.Json(new { detail = "wrong user name or password" }, statusCode: 401) : Results.Ok(store.Issue(user));
    }
});

app.MapPost("/auth/refresh", (JsonObject body) =>
{
    lock (store)
    {
        string token = (string)body["refresh_token"] ?? "";
        if (!store.RefreshTokens.TryGetValue(token, out User user))
            return Results.Json(new { detail = "unknown refresh token" }, statusCode: 401);
        store.RefreshTokens.Remove(token);
        return Results.Ok(store.Issue(user));
    }
});

app.MapPut("/users/me/agreement", (HttpRequest req, JsonObject body) =>
{
    lock (store)
    {
        User user = store.UserOf(req);
        if (user == null) return Results.Unauthorized();
        user.AgreementVersion = (string)body["version"];
        return Results.Ok(user.Profile());
    }
});

app.MapGet("/users/me/prefs", (HttpRequest req) =>
{
    lock (store)
    {
        User user = store.UserOf(req);
        return user == null ? Results.Unauthorized() : Results.Text(user.Prefs?.ToJsonString() ?? "{}", "application/json");
    }
});

app.MapPut("/users/me/prefs", (HttpRequest req, JsonObject body) =>
{
    lock (store)
    {
        User user = store.UserOf(req);
        if (user == null) return Results.Unauthorized();
        user.Prefs = body;
        user.TotalScore = (long?)body["total_score"] ?? user.TotalScore;
        return Results.Ok(user.Profile());
    }
});

app.MapPut("/anonymous/{id}/score", (string id, JsonObject body) =>
{
    lock (store)
    {
        Player anon = store.Anonymous(id);
        anon.TotalScore = (long?)body["total_score"] ?? 0;
        anon.Name = (string)body["name"];
        return Results.Ok(new { id = 0, username = anon.Name, total_score = anon.TotalScore });
    }
});

app.MapPost("/games/archive/solve", (HttpRequest req, JsonObject body) =>
{
    lock (store)
    {
        string gameId = (string)body["game_id"];
        if (string.IsNullOrEmpty(gameId) || body["task"] == null)
            return Results.BadRequest(new { detail = "game_id and task are needed" });
        int value = (int?)body["solution_value"] ?? 0;
        if (!store.Archive.TryGetValue(gameId, out JsonObject record))
            store.Archive[gameId] = record = new JsonObject { ["game_id"] = gameId, ["task"] = body["task"].DeepClone(), ["solves"] = 0 };
        record["solves"] = (int)record["solves"] + 1;
        if (record["best_value"] == null || value < (int)record["best_value"])
        {
            record["best_value"] = value;
            record["solution"] = body["solution"]?.DeepClone();
        }
        store.PlayerOf(req)?.Grant("solver", "Solver", 1, 1);
        return Results.Ok(record);
    }
});

app.MapGet("/games/archive", () => { lock (store) return Results.Ok(store.Archive.Values.ToList()); });

app.MapGet("/games/archive/{gameId}", (string gameId) =>
{
    lock (store)
        return store.Archive.TryGetValue(gameId, out JsonObject record) ? Results.Ok(record) : Results.NotFound();
});

app.MapGet("/collectibles", (HttpRequest req) =>
{
    lock (store)
    {
        Player player = store.PlayerOf(req);
        return player == null ? Results.Unauthorized() : Results.Ok(player.Awards.Values.OrderBy(a => a.rating).ToList());
    }
});

app.MapGet("/competition/mailbox", (HttpRequest req) =>
{
    lock (store)
    {
        Player player = store.PlayerOf(req);
        if (player == null) return Results.Unauthorized();
        return Results.Ok(store.Mailbox.Where(m => m.To == null || m.To == player.Name)
            .Select(m => new { id = m.Id, title = m.Title, body = m.Body, game = m.Game, read = player.Read.Contains(m.Id) }).ToList());
    }
});

app.MapPost("/competition/mailbox/{id:int}/read", (HttpRequest req, int id) =>
{
    lock (store)
    {
        Player player = store.PlayerOf(req);
        if (player == null) return Results.Unauthorized();
        player.Read.Add(id);
        return Results.Ok(new { id, read = true });
    }
});

app.MapPost("/competition/{id:int}/solve", (HttpRequest req, int id, JsonObject body) =>
{
    lock (store)
    {
        Player player = store.PlayerOf(req);
        MailItem item = store.Mailbox.FirstOrDefault(m => m.Id == id);
        if (player == null) return Results.Unauthorized();
        if (item == null) return Results.NotFound();
        item.Results.Add(new JsonObject { ["player"] = player.Name, ["solution_value"] = (int?)body["solution_value"] ?? 0 });
        player.Grant("competition", "Competitor", 1, 2);
        return Results.Ok(new { award_code = "competition", award_quantity = 1, results = item.Results.Count });
    }
});

// The competition organiser's route: puts an item (with a game, for a competition) into the
// mailboxes, of one user or of everyone.
app.MapPost("/admin/mailbox", (JsonObject body) =>
{
    lock (store)
    {
        var item = new MailItem
        {
            Id = store.Mailbox.Count + 1,
            To = (string)body["to"],
            Title = (string)body["title"] ?? "",
            Body = (string)body["body"] ?? "",
            Game = body["game"] is JsonObject g ? g.ToJsonString() : (string)body["game"]
        };
        store.Mailbox.Add(item);
        return Results.Ok(new { id = item.Id });
    }
});

app.Run();

class Award
{
    public string code { get; set; }
    public string name { get; set; }
    public int quantity { get; set; }
    public int rating { get; set; }
    public string image_url { get; set; }
}

class Player
{
    public string Name;
    public long TotalScore;
    public Dictionary<string, Award> Awards = new Dictionary<string, Award>();
    public HashSet<int> Read = new HashSet<int>();

    public void Grant(string code, string name, int quantity, int rating)
    {
        if (!Awards.TryGetValue(code, out Award award))
            Awards[code] = award = new Award { code = code, name = name, rating = rating, image_url = "" };
        award.quantity += quantity;
    }
}

class User : Player
{
    public int Id;
    public string Username { get => Name; set => Name = value; }
    public string Password;
    public string AgreementVersion;
    public JsonObject Prefs;

    public object Profile() => new { id = Id, username = Username, total_score = TotalScore, agreement_version = AgreementVersion };
}

class MailItem
{
    public int Id;
    public string To, Title, Body, Game;
    public List<JsonObject> Results = new List<JsonObject>();
}

class Store
{
    public readonly List<User> Users = new List<User>();
    public readonly Dictionary<string, User> AccessTokens = new Dictionary<string, User>();
    public readonly Dictionary<string, User> RefreshTokens = new Dictionary<string, User>();
    public readonly Dictionary<string, Player> AnonymousPlayers = new Dictionary<string, Player>();
    public readonly Dictionary<string, JsonObject> Archive = new Dictionary<string, JsonObject>();
    public readonly List<MailItem> Mailbox = new List<MailItem>();

    public object Issue(User user)
    {
        string access = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
        AccessTokens[access] = user;
        RefreshTokens[refresh] = user;
        return new { access_token = access, refresh_token = refresh, user = user.Profile() };
    }

    public User UserOf(HttpRequest req)
    {
        string header = req.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && AccessTokens.TryGetValue(header.Substring(7), out User user) ? user : null;
    }

    public Player Anonymous(string id)
    {
        if (!AnonymousPlayers.TryGetValue(id, out Player player))
            AnonymousPlayers[id] = player = new Player { Name = "anonymous-" + id };
        return player;
    }

    /// <summary>The logged-in user, else the anonymous player named by X-Anonymous-Id, else null.</summary>
    public Player PlayerOf(HttpRequest req)
    {
        User user = UserOf(req);
        if (user != null) return user;
        string anon = req.Headers["X-Anonymous-Id"].ToString();
        return string.IsNullOrEmpty(anon) ? null : Anonymous(anon);
    }
}
