// Stands in for the Drupal forms server TorraLin talks to: a small working replacement (ASP.NET Core minimal API on 127.0.0.1 serving what JsonService calls), not the real server.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace DrupalStub;

/// <summary>Command-line entry: <c>dotnet run --project stubs/DrupalServer -- --urls http://127.0.0.1:5080 [--data site.json]</c>.</summary>
public static class DrupalServerProgram
{
    public static Task Main(string[] args) => DrupalServer.Build(args).RunAsync();
}

/// <summary>A server started in-process by <see cref="DrupalServer.StartAsync"/>; dispose to stop it.</summary>
public sealed class RunningDrupalServer : IAsyncDisposable
{
    internal RunningDrupalServer(WebApplication app, string baseUrl) { App = app; BaseUrl = baseUrl; }
    public WebApplication App { get; }
    /// <summary>e.g. "http://127.0.0.1:41234/" (with the trailing slash the app's Settings needs).</summary>
    public string BaseUrl { get; }
    public DrupalSite Site => DrupalServer.SiteOf(App);
    public async ValueTask DisposeAsync() { await App.StopAsync(); await App.DisposeAsync(); }
}

public static class DrupalServer
{
    public const string DefaultUrl = "http://127.0.0.1:5080";
    static int instances;

    /// <summary>
    /// Builds the server (not started). args as on the command line (--urls, --data); without
    /// --urls it listens on http://127.0.0.1:5080. Any address other than 127.0.0.1 is refused.
    /// dataFile (or --data) overrides site.json beside the assembly.
    /// </summary>
    public static WebApplication Build(string[] args, string? dataFile = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        string urls = builder.Configuration["urls"] ?? DefaultUrl;
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Host != "127.0.0.1")
                throw new ArgumentException($"DrupalServer listens on 127.0.0.1 only, not on {url}.");
        builder.WebHost.UseUrls(urls);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

        string data = dataFile ?? builder.Configuration["data"] ?? FindData(builder.Environment.ContentRootPath);
        int n = Interlocked.Increment(ref instances);
        string folder = Path.Combine(Path.GetTempPath(), $"drupalserver-files-{Environment.ProcessId}" + (n > 1 ? $"-{n}" : ""));
        var site = DrupalSite.Load(data, folder);
        builder.Services.AddSingleton(site);

        var app = builder.Build();
        app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"DrupalServer stand-in: data {site.DataFile}, files under {site.FilesFolder}"));
        app.Lifetime.ApplicationStopped.Register(() => { try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } });
        // The app asks for serverURL + "/user/password", with the saved URL ending in "/".
        app.Use((ctx, next) =>
        {
            if (ctx.Request.Path.Value is string p && p.Contains("//")) ctx.Request.Path = new PathString(Regex.Replace(p, "/{2,}", "/"));
            return next(ctx);
        });
        app.UseRouting();
        Map(app, site);
        return app;
    }

    /// <summary>Builds and starts a server on url (default a free loopback port); BaseUrl is the bound address.</summary>
    public static async Task<RunningDrupalServer> StartAsync(string? dataFile = null, string url = "http://127.0.0.1:0")
    {
        var app = Build(new[] { "--urls", url }, dataFile);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new RunningDrupalServer(app, address.TrimEnd('/') + "/");
    }

    public static DrupalSite SiteOf(WebApplication app) => app.Services.GetRequiredService<DrupalSite>();

    static string FindData(string contentRoot)
    {
        foreach (var dir in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(typeof(DrupalServer).Assembly.Location) ?? "", contentRoot })
            if (File.Exists(Path.Combine(dir, "site.json"))) return Path.Combine(dir, "site.json");
        throw new FileNotFoundException("site.json not found beside DrupalServer; pass --data PATH.");
    }

    static void Map(WebApplication app, DrupalSite site)
    {
        // Authenticated GETs: Basic auth on each call, 403 with a message otherwise.
        void Get(string pattern, Func<DrupalUser, HttpContext, IResult> answer) =>
            app.MapGet(pattern, (HttpContext ctx) => site.Authenticate(ctx.Request.Headers.Authorization, out var why) is DrupalUser u ? answer(u, ctx) : Message(403, why));

        app.MapGet("rest/session/token", () => Results.Text(site.SessionToken, "text/plain"));

        // Only GET is mapped for the reset page, so the form's POST to /user/password falls
        // through to the 404 fallback below; a Drupal site accepts that POST and sends the reset
        // email.
        app.MapGet("user/password", () => Results.Content(ResetPage(), "text/html; charset=utf-8"));

        Get("jdrupal/connect", (u, _) => Json(site.Connect(u)));

        // Routes here ignore the query string, so a Drupal REST parameter such as _format is never
        // read, and every answer is JSON whatever format is asked for.
        Get("user/{uid}", (u, ctx) => Route(ctx, "uid") == u.Uid.ToString()
            ? Json(site.UserEntity(u)) : Message(403, $"Access denied: {u.Name} may only read their own account."));

        Get("api/content_types/{uid}", (u, ctx) => Route(ctx, "uid") == u.Uid.ToString()
            ? Json(site.ContentTypes(u)) : Message(403, $"Access denied: {u.Name} may only list their own forms (uid {u.Uid})."));

        Get("api/fields/{bundle}", (u, ctx) => site.Fields(Route(ctx, "bundle")) is JsonObject f
            ? Json(f) : Message(404, $"No bundle named {Route(ctx, "bundle")}."));

        Get("get-terms/{vocabulary}", (u, ctx) => site.Terms(Route(ctx, "vocabulary")) is JsonArray t
            ? Json(t) : Message(404, $"No vocabulary named {Route(ctx, "vocabulary")}."));

        Get("customer/{nid}", (u, ctx) => int.TryParse(Route(ctx, "nid"), out var nid) && site.Node(nid) is JsonObject node
            ? Json(node) : Message(404, $"No node with nid {Route(ctx, "nid")}."));

        app.MapPost("entity/file", (Delegate)((HttpContext ctx) => Post(ctx, site, site.CreateFile)));
        app.MapPost("entity/node", (Delegate)((HttpContext ctx) => Post(ctx, site, site.CreateNode)));

        app.MapFallback((HttpContext ctx) => Message(404, $"No route found for \"{ctx.Request.Method} {ctx.Request.Path}\""));
    }

    static async Task<IResult> Post(HttpContext ctx, DrupalSite site, Func<DrupalUser, JsonObject, (int Status, JsonObject Body)> create)
    {
        if (site.Authenticate(ctx.Request.Headers.Authorization, out var why) is not DrupalUser user) return Message(403, why);
        string text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        JsonObject? body;
        try { body = JsonNode.Parse(text) as JsonObject; } catch (System.Text.Json.JsonException) { body = null; }
        if (body is null) return Message(400, "Syntax error: the body is not a JSON object.");
        var (status, answer) = create(user, body);
        return Json(answer, status);
    }

    static string Route(HttpContext ctx, string key) => ctx.Request.RouteValues[key]?.ToString() ?? "";
    static IResult Json(JsonNode node, int status = 200) => Results.Content(node.ToJsonString(DrupalSite.JsonOut), "application/json", null, status);
    static IResult Message(int status, string message) => Json(new JsonObject { ["message"] = message }, status);

    static string ResetPage() => """
        <!DOCTYPE html>
        <html lang="en">
        <head><meta charset="utf-8"><title>Reset your password | TorraLin forms</title></head>
        <body>
        <h1>Reset your password</h1>
        <form method="post" action="/user/password">
        <label for="edit-name">Username or email address</label>
        <input type="text" id="edit-name" name="name">
        <p>Password reset instructions will be sent to your registered email address.</p>
        <button type="submit">Submit</button>
        </form>
        </body>
        </html>
        """;
}
