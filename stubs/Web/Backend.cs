// Stand-in for the app's back-end functions (https://backend.example/api/{Name}Function). Customers,
// download counts and the outbox of mails are kept in JSON files in its data folder, so they survive
// a restart; each mail is also shown on the phone's console. Media is converted to MP3 with ffmpeg.
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Web;

public class Backend
{
    static readonly JsonSerializerOptions indented = new() { WriteIndented = true };
    readonly string customersFile, downloadsFile, outboxFile, mp3Dir;
    readonly Func<string, string> mediaFile;

    public Backend(string dataDir, Func<string, string> mediaFile)
    {
        customersFile = Path.Combine(dataDir, "customers.json");
        downloadsFile = Path.Combine(dataDir, "downloads.json");
        outboxFile = Path.Combine(dataDir, "outbox.json");
        mp3Dir = Path.Combine(dataDir, "media");
        this.mediaFile = mediaFile;
    }

    public async Task Answer(HttpContext context, string function)
    {
        var body = JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()).AsObject();
        string Field(string name) => (string)body[name] ?? "";
        var email = Field("EmailAddress").Trim().ToLowerInvariant();
        if (function == "ConvertToMp3Function")
        {
            var mp3 = ConvertToMp3(Field("URL"));
            if (mp3 == null)
                context.Response.StatusCode = 404;
            else
            {
                context.Response.ContentType = "audio/mpeg";
                await context.Response.SendFileAsync(mp3);
            }
            return;
        }
        string answer;
        lock (this)
        {
            var customers = Load(customersFile);
            var customer = customers[email] as JsonObject;
            switch (function)
            {
                case "LoginFunction":
                    answer = customer == null ? "INVALID_EMAIL"
                        : (string)customer["Password"] == Field("Password") ? "SMULEID:" + customer["SmuleID"] : "INVALID_PASSWORD";
                    break;
                case "PreRegisterFunction":
                case "PreResetPasswordFunction":
                    var registering = function == "PreRegisterFunction";
                    if (registering == (customer != null))
                        answer = registering ? "EMAIL_ALREADY_REGISTERED" : "EMAIL_NOT_REGISTERED";
                    else
                    {
                        Mail(email, Field("Subject"), Field("EmailText"), Field("RegistrationCode"));
                        answer = "OK";
                    }
                    break;
                case "RegisterFunction":
                    if (customer != null)
                        answer = "EMAIL_ALREADY_REGISTERED";
                    else
                    {
                        customers[email] = body.DeepClone();
                        answer = "OK";
                    }
                    break;
                case "ResetPasswordFunction":
                    if (customer == null)
                        answer = "EMAIL_NOT_REGISTERED";
                    else
                    {
                        customer["Password"] = Field("Password");
                        answer = "SMULEID:" + customer["SmuleID"];
                    }
                    break;
                case "UpdateCustomerFunctionV2":
                    if (customer == null)
                        answer = "EMAIL_NOT_REGISTERED";
                    else
                    {
                        // The app sends a whole customer in which only the settings carry values.
                        foreach (var (name, value) in body.Where(field => field.Value != null))
                            customer[name] = value.DeepClone();
                        answer = "OK";
                    }
                    break;
                case "TrackingFunction":
                case "DownloadedFunction":
                    var downloads = Load(downloadsFile);
                    var key = Field("PerformanceKey");
                    var count = (int?)downloads[key] ?? 0;
                    if (function == "TrackingFunction")
                    {
                        downloads[key] = ++count;
                        Save(downloadsFile, downloads);
                        answer = "OK";
                    }
                    else
                        answer = "COUNT:" + count;
                    break;
                default:
                    context.Response.StatusCode = 404;
                    return;
            }
            Save(customersFile, customers);
        }
        await context.Response.WriteAsJsonAsync(answer);
    }

    void Mail(string to, string subject, string text, string code)
    {
        var outbox = File.Exists(outboxFile) ? JsonNode.Parse(File.ReadAllText(outboxFile)).AsArray() : new JsonArray();
        outbox.Add(new JsonObject { ["To"] = to, ["Subject"] = subject, ["EmailText"] = text, ["RegistrationCode"] = code });
        File.WriteAllText(outboxFile, outbox.ToJsonString(indented));
        Console.WriteLine($"[mail to {to}] {subject}: {text} {code}");
    }

    string ConvertToMp3(string url)
    {
        var source = mediaFile(url);
        if (source == null)
            return null;
        var target = Path.Combine(mp3Dir, Path.GetFileNameWithoutExtension(source) + "-" + Path.GetExtension(source).TrimStart('.') + ".mp3");
        lock (mp3Dir)
        {
            if (!File.Exists(target) && !Ffmpeg(target, "-i", source, "-vn", "-c:a", "libmp3lame", "-b:a", "128k", "-f", "mp3"))
                return null;
        }
        return target;
    }

    /// <summary>Makes the target file with ffmpeg, each argument passed as it is; false when ffmpeg fails.</summary>
    internal static bool Ffmpeg(string target, params string[] arguments)
    {
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var argument in new[] { "-nostdin", "-loglevel", "error", "-y" }.Concat(arguments).Append(target + ".part"))
            start.ArgumentList.Add(argument);
        using var ffmpeg = Process.Start(start);
        ffmpeg.StandardError.ReadToEnd();
        ffmpeg.WaitForExit();
        if (ffmpeg.ExitCode != 0)
            return false;
        File.Move(target + ".part", target);
        return true;
    }

    static JsonObject Load(string file) => File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)).AsObject() : new JsonObject();

    static void Save(string file, JsonObject value) =>
        File.WriteAllText(file, value.ToJsonString(indented));
}
