// Stand-in for the site (www.smule.com), its short links (link.smule.com), its media host
// (media.smule.com) and the sign-in providers' authorize and user-info addresses. Every answer is
// built from data.json and the request, in the shapes the app's DataStore parses.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Web;

public class Site
{
    const string Media = "https://media.smule.com";
    readonly JsonElement data;
    readonly Dictionary<string, JsonElement> accounts = new();
    readonly Dictionary<string, JsonElement> recordings = new();
    readonly Dictionary<string, string> tokens = new();
    readonly string mediaDir;
    readonly Backend backend;

    public Site(string dataDir)
    {
        data = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json"))).RootElement;
        foreach (var account in data.GetProperty("accounts").EnumerateArray())
            accounts[account.GetProperty("handle").GetString()] = account;
        foreach (var recording in data.GetProperty("recordings").EnumerateArray())
            recordings[recording.GetProperty("key").GetString()] = recording;
        mediaDir = Path.Combine(dataDir, "media");
        MakeMedia();
        backend = new Backend(dataDir, MediaFile);
    }

    public async Task Answer(HttpContext context)
    {
        var request = context.Request;
        var path = request.Path.Value.TrimEnd('/');
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        switch (request.Host.Host)
        {
            case "www.smule.com":
                await Smule(context, path, parts);
                break;
            case "link.smule.com":
                var linked = parts.Length == 1 && data.GetProperty("links").TryGetProperty(parts[0], out var key) ? recordings[key.GetString()] : default;
                if (linked.ValueKind == JsonValueKind.Undefined)
                    await NotFound(context);
                else
                    context.Response.Redirect($"https://www.smule.com{WebUrl(linked)}?channel=Copy-Link&share=1");
                break;
            case "media.smule.com":
                var file = MediaFile(request.Path.Value);
                if (file == null)
                    await NotFound(context);
                else
                {
                    context.Response.ContentType = file.EndsWith(".jpg") ? "image/jpeg" : "application/octet-stream";
                    context.Response.ContentLength = new FileInfo(file).Length;
                    if (!HttpMethods.IsHead(request.Method))
                        await context.Response.SendFileAsync(file);
                }
                break;
            case "backend.example":
                await backend.Answer(context, parts.LastOrDefault());
                break;
            case "accounts.google.com":
            case "www.facebook.com":
                // The provider's sign-in: a token for the account named in login_hint, handed back on
                // the redirect address as the implicit flow does.
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                // This answers at once, with no sign-in page, password or consent, and ignores
                // client_id and scope, unlike the real providers' authorize pages.
                lock (tokens) tokens[token] = request.Query["login_hint"];
                context.Response.Redirect($"{request.Query["redirect_uri"]}#access_token={token}&token_type=Bearer&expires_in=3600");
                break;
            case "www.googleapis.com":
            case "graph.facebook.com":
                // Any path on these hosts gives the same answer, and it carries only the email.
                // The providers' user-info endpoints answer by path and also return an account
                // identifier.
                var given = request.Query["access_token"].FirstOrDefault() ?? request.Headers.Authorization.ToString().Replace("Bearer ", "");
                string email;
                // Tokens are kept for the life of the process and never expire here, although the
                // redirect says expires_in=3600.
                lock (tokens) tokens.TryGetValue(given, out email);
                if (email == null)
                    context.Response.StatusCode = 401;
                else
                    await context.Response.WriteAsJsonAsync(new { email });
                break;
            default:
                await NotFound(context);
                break;
        }
    }

    async Task Smule(HttpContext context, string path, string[] parts)
    {
        var query = context.Request.Query;
        if (path.StartsWith("/s/profile/performance/") && parts.Length == 5 && parts[4] == "sing")
            await List(context, recordings.Values.Where(r => Performers(r).Contains(parts[3])).OrderByDescending(r => Text(r, "created")));
        else if (parts.Length == 3 && parts[1] == "favorites" && parts[2] == "json" && accounts.TryGetValue(parts[0], out var account))
            await List(context, account.GetProperty("favorites").EnumerateArray().Select(k => recordings[k.GetString()]));
        else if (parts.Length == 3 && parts[0] == "p" && parts[2] == "list_duets" && recordings.TryGetValue(parts[1], out var seed))
            await List(context, Joins(seed));
        else if (parts.Length == 3 && parts[0] == "p" && parts[2] == "stream" && recordings.TryGetValue(parts[1], out var streamed))
            context.Response.Redirect(MediaUrl(streamed));
        else if (path == "/search/by_type")
        {
            var words = ((string)query["q"] ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            await List(context, recordings.Values
                .Where(r => words.Length > 0 && words.All(w => $"{Text(r, "title")} {Text(r, "artist")} {string.Join(" ", Performers(r))}".ToLowerInvariant().Contains(w)))
                .OrderByDescending(r => r.GetProperty("listens").GetInt64()));
        }
        else if (parts.Length >= 3 && parts[0] == "recording" && recordings.TryGetValue(parts[2], out var recording))
        {
            var json = Json(recording).ToJsonString();
            var body = parts.Length == 4 && parts[3] == "ensembles"
                ? $"\"recording\":{json},\"performances\":[]"
                : $"\"performance\":{json},\"upNextRecommendations\":[]";
            // A recording with no media has no stream address on its page.
            await Html(context, Text(recording, "title"), Text(recording, "media") == null ? ""
                : $"<meta name=\"twitter:player:stream\" content=\"https://www.smule.com/p/{parts[2]}/stream?type={Text(recording, "type")}&amp;t=1\">",
                "window.DataStore = {\"Pages\":{\"Recording\":{" + body + "}}};");
        }
        else if ((parts.Length == 2 && parts[0] == "song-info") || (parts.Length == 4 && parts[0] == "song" && parts[3] == "arrangement"))
        {
            var arrangement = parts[0] == "song-info" ? parts[1] : parts[2];
            if (data.GetProperty("lyrics").TryGetProperty(arrangement, out var lyrics))
                await Html(context, arrangement, "", "", $"<div class=\"lyrics content \">{lyrics.GetString()}</div>");
            else
                await NotFound(context);
        }
        else if (parts.Length == 1 && accounts.TryGetValue(parts[0], out var profile))
        {
            var user = new JsonObject
            {
                ["handle"] = parts[0],
                ["pic_url"] = $"{Media}/pics/{Text(profile, "color")}.jpg",
                ["followers"] = Text(profile, "followers"),
                ["followees"] = Text(profile, "followees"),
                ["blurb"] = Text(profile, "blurb"),
            };
            await Html(context, parts[0], "", "window.DataStore = {\"Pages\":{\"Profile\":{\"user\":" + user.ToJsonString() + "}}};");
        }
        else
            await NotFound(context);
    }

    static Task Html(HttpContext context, string title, string head, string script, string body = "")
    {
        context.Response.ContentType = "text/html; charset=utf-8";
        return context.Response.WriteAsync($"<!DOCTYPE html>\n<html><head><title>{WebUtility.HtmlEncode(title)}</title>\n{head}\n</head><body>\n{body}\n<script>\n{script}\n</script>\n</body></html>\n");
    }

    static Task NotFound(HttpContext context)
    {
        context.Response.StatusCode = 404;
        return Html(context, "Not found", "", "", "<div class=\"page-error\">This page isn't available.</div>");
    }

    /// <summary>A page of a list: size items from offset; past the end the list is empty and next_offset -1.</summary>
    Task List(HttpContext context, IEnumerable<JsonElement> all)
    {
        int.TryParse(context.Request.Query["offset"], out var offset);
        int.TryParse(context.Request.Query["size"], out var size);
        var items = all.ToList();
        var page = items.Skip(Math.Max(offset, 0)).Take(size).ToList();
        context.Response.ContentType = "application/json";
        var next = offset + page.Count < items.Count ? offset + page.Count : -1;
        var list = new JsonArray(page.Select(r => (JsonNode)Json(r)).ToArray());
        return context.Response.WriteAsync(new JsonObject { ["list"] = list, ["next_offset"] = next }.ToJsonString());
    }

    IEnumerable<JsonElement> Joins(JsonElement seed) =>
        seed.TryGetProperty("joins", out var joins) ? joins.EnumerateArray().Select(k => recordings[k.GetString()]) : Enumerable.Empty<JsonElement>();

    static string Text(JsonElement element, string name) => element.TryGetProperty(name, out var value) ? value.GetString() : null;

    static List<string> Performers(JsonElement r)
    {
        var all = new List<string> { Text(r, "owner"), Text(r, "duet") };
        if (r.TryGetProperty("performers", out var more))
            all.AddRange(more.EnumerateArray().Select(p => p.GetString()));
        return all.Where(p => p != null).ToList();
    }

    static string WebUrl(JsonElement r) =>
        $"/recording/{Text(r, "title").ToLowerInvariant().Replace(' ', '-').Replace("(", "").Replace(")", "")}/{Text(r, "key")}";

    static string MediaUrl(JsonElement r) => Text(r, "media") switch
    {
        "mp4" => $"{Media}/{Text(r, "key")}.mp4",
        "m3u8" => $"{Media}/{Text(r, "key")}_video.m3u8",
        _ => $"{Media}/{Text(r, "key")}.m4a",
    };

    JsonObject Json(JsonElement r)
    {
        var key = Text(r, "key");
        var duet = Text(r, "duet");
        var other = Text(r, "other");
        var arrangement = Text(r, "arr_key");
        return new JsonObject
        {
            ["key"] = key,
            ["performance_key"] = key,
            ["type"] = Text(r, "type"),
            ["title"] = Text(r, "title"),
            ["artist"] = Text(r, "artist"),
            ["created_at"] = Text(r, "created"),
            ["seed"] = r.TryGetProperty("seed", out var seed) && seed.GetBoolean(),
            ["ensemble_type"] = duet != null ? "DUET" : other != null ? "GROUP" : "SOLO",
            ["child_count"] = Joins(r).Count(),
            ["arr_key"] = arrangement,
            ["song_id"] = "s" + arrangement,
            ["cover_url"] = $"{Media}/covers/{Text(r, "cover")}.jpg",
            ["web_url"] = WebUrl(r),
            ["song_info_url"] = r.GetProperty("song_info").GetBoolean() ? "/song-info/" + arrangement : null,
            ["stats"] = new JsonObject { ["total_listens"] = r.GetProperty("listens").GetInt64(), ["total_loves"] = r.GetProperty("loves").GetInt64() },
            ["owner"] = new JsonObject { ["handle"] = Text(r, "owner") },
            ["duet"] = duet == null ? null : new JsonObject { ["handle"] = duet },
            ["other"] = other == null ? null : new JsonObject { ["label"] = other },
        };
    }

    /// <summary>The local file behind a media address, or null.</summary>
    string MediaFile(string urlOrPath)
    {
        var path = urlOrPath.StartsWith("https://") ? new Uri(urlOrPath).AbsolutePath : urlOrPath;
        var name = Path.GetFileName(path);
        if (path.StartsWith("/covers/") || path.StartsWith("/pics/"))
            return File.Exists(Path.Combine(mediaDir, name)) ? Path.Combine(mediaDir, name) : null;
        var key = name.Split('.', '_')[0];
        if (!recordings.TryGetValue(key, out var r))
            return null;
        var sample = (Text(r, "media"), name.Substring(key.Length)) switch
        {
            ("m4a", ".m4a") => "song.m4a",
            ("mp4", ".mp4") => "video.mp4",
            ("m3u8", "_360_video.ts") => "video.ts",
            _ => null,
        };
        return sample == null ? null : Path.Combine(mediaDir, sample);
    }

    /// <summary>Makes the media samples and the JPEG covers and pictures with ffmpeg, once.</summary>
    void MakeMedia()
    {
        Directory.CreateDirectory(mediaDir);
        var sine = "-f lavfi -i sine=frequency=440:duration=2";
        var picture = "-f lavfi -i testsrc=size=160x120:rate=10:duration=2";
        var jobs = new Dictionary<string, string>
        {
            ["song.m4a"] = $"{sine} -c:a aac -b:a 64k -f ipod",
            ["video.mp4"] = $"{picture} {sine} -c:v mpeg4 -c:a aac -b:a 64k -shortest -f mp4",
            ["video.ts"] = $"{picture} {sine} -c:v mpeg2video -c:a mp2 -shortest -f mpegts",
        };
        var colors = recordings.Values.Select(r => Text(r, "cover")).Concat(accounts.Values.Select(a => Text(a, "color")));
        foreach (var color in colors.Distinct())
            jobs[color + ".jpg"] = $"-f lavfi -i color=c={color}:size=120x120 -frames:v 1 -f mjpeg";
        foreach (var (file, arguments) in jobs)
        {
            var target = Path.Combine(mediaDir, file);
            if (!File.Exists(target))
                Backend.Ffmpeg(target, arguments.Split(' '));
        }
    }
}
