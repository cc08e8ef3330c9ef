// Stand-in for the Lannolia web app, its update folder, and the DataDog and Sentry intakes.
using System.IO.Compression;
using System.Text.Json;

// Serves on localhost port 5080 and logs one console line per request, showing the summary each
// handler stores through Did. Requests outside /updates whose Lannolia-Edit-Version header parses
// below the configured minimum get 426, and exceptions thrown by handlers become 400.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://localhost:5080");
var cfg = builder.Configuration;
var docs = Path.GetFullPath(cfg["documents"] ?? ".");
var latest = cfg["latest"] ?? "1.0.0.0";
var minimum = Version.Parse(cfg["minimum"] ?? "0.0.0.0");
var setup = cfg["setup"];
var app = builder.Build();

app.Use(async (c, next) =>
{
    var r = c.Request;
    var v = r.Headers["Lannolia-Edit-Version"].ToString();
    if (!r.Path.StartsWithSegments("/updates") && Version.TryParse(v, out var ver) && ver < minimum)
    {
        c.Response.StatusCode = 426;
        c.Items["did"] = $"older than {minimum}";
    }
    else try { await next(); } catch (Exception e) { c.Response.StatusCode = 400; c.Items["did"] = e.Message; }
    Console.WriteLine($"{r.Method} {r.Path} [{v} {r.Headers["Lannolia-Edit-Installed-Using"]}] {c.Response.StatusCode} {c.Items["did"]}");
});

app.MapGet("/documents/{name}", (string name, HttpContext c) =>
{
    var p = Path.Combine(docs, name);
    return File.Exists(p) ? Did(c, $"sent {new FileInfo(p).Length} bytes", Results.File(p, null, name)) : Results.NotFound();
});

app.MapPost("/documents/{name}", async (string name, HttpContext c) =>
{
    var f = (await c.Request.ReadFormAsync()).Files["file"];
    if (f == null) return Results.BadRequest();
    using (var s = File.Create(Path.Combine(docs, name))) await f.CopyToAsync(s);
    return Did(c, $"saved {f.Length} bytes", Results.Ok());
});

app.MapPost("/ack", async (HttpContext c) => Did(c, await Body(c.Request), Results.Ok()));

app.MapGet("/updates/version.txt", (HttpContext c) => Did(c, latest, Results.Text(latest)));

app.MapGet("/updates/LannoliaEditSetup.exe", (HttpContext c) => File.Exists(setup)
    ? Did(c, $"sent {setup}", Results.File(Path.GetFullPath(setup), null, "LannoliaEditSetup.exe"))
    : Results.NotFound());

app.MapPost("/api/v1/events", async (HttpContext c) =>
{
    var e = JsonDocument.Parse(await Body(c.Request)).RootElement;
    return Did(c, $"{Str(e, "title")} ({Str(e, "alert_type")})", Results.Accepted());
});

app.MapPost("/api/{project}/envelope/", async (HttpContext c) =>
{
    var l = (await Body(c.Request)).Split('\n');
    var what = Str(JsonDocument.Parse(l[1]).RootElement, "type");
    if (what == "event")
    {
        var e = JsonDocument.Parse(l[2]).RootElement;
        what += " " + (e.TryGetProperty("exception", out var x) ? x.GetProperty("values")[0].GetProperty("type") : Str(e, "message"));
    }
    return Did(c, $"envelope: {what}", Results.Ok());
});

app.Run();

IResult Did(HttpContext c, string s, IResult r)
{
    c.Items["did"] = s;
    return r;
}

async Task<string> Body(HttpRequest r) => await new StreamReader(r.Headers.ContentEncoding == "gzip"
    ? new GZipStream(r.Body, CompressionMode.Decompress) : r.Body).ReadToEndAsync();

string Str(JsonElement e, string n) => e.TryGetProperty(n, out var v) ? v.ToString() : null;
