/*
 * Stands in for the cloud service the program calls through CloudUploader (the D2C, notification
 * and directory APIs) and for the connectivity check. A small HTTP server on 127.0.0.1 (default
 * port 5080; --urls or ASPNETCORE_URLS change it) whose state lives in memory, seeded at start from
 * CloudService.seed.json (--seed another file): machines registered, revoked and their status and
 * nicknames, the hub's latest version and installer address, the subscription plan (unpaid by
 * default: no products), the what's-new link per language, the USB driver list, the default apps,
 * mail-to-user names, received notifications and the printer data uploaded by the IoT Hub direct
 * methods. Plug-in files are served from the --dlls folder (default "dlls" beside the program):
 * dlls/default/<container>/ and dlls/series/<container>/; a file's version is its file version, or
 * the entry for it in a versions.json of its folder. Every file under the folder is also
 * downloadable as /files/<path>. Addresses in the seed that start with "/" are handed out on this
 * server. An unknown request gets 404.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

await BrivaVo.Stubs.CloudService.Create(args).RunAsync();

namespace BrivaVo.Stubs
{
    public static class CloudService
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
            var app = builder.Build();
            string dlls = Path.GetFullPath(builder.Configuration["dlls"] ?? Path.Combine(AppContext.BaseDirectory, "dlls"));
            var state = JsonNode.Parse(File.ReadAllText(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "CloudService.seed.json")))!.AsObject();
            var gate = new object();
            JsonObject Section(string name) => state[name] as JsonObject ?? (JsonObject)(state[name] = new JsonObject())!;
            JsonObject? Machine(string id) => Section("machines")[id] as JsonObject;
            string? Folder(string kind, string container)
            {
                var dir = Path.Combine(dlls, kind, container);
                return kind is "default" or "series" && Path.GetFileName(container) == container && Directory.Exists(dir) ? dir : null;
            }

            // Connectivity check
            app.MapGet("generate_204", () => Results.NoContent());

            // Hub: sign-in log and connection log (routing matches the code's second spelling, with a
            // trailing "/", to this one route), latest version
            app.MapPut("connecthub/registration_logs", async (HttpRequest r) => Merge(Section("hub"), await Body(r), gate));
            app.MapGet("connecthubs/versions/latest", (HttpRequest r) =>
            {
                lock (gate) return Section("connecthub")[r.Query["platform"].ToString()] is JsonObject v
                    ? Json(new JsonObject { ["version"] = v["version"]?.DeepClone(), ["url"] = Abs(r, (string?)v["url"]) })
                    : Results.NotFound();
            });

            // Signed-in user's plan
            app.MapGet("me/subscription/product", () => { lock (gate) return Json(Section("subscription").DeepClone()); });

            // Machines: register (status 0), status (unknown or revoked: 1; held by another company: 2), revoke, nicknames
            app.MapPut("printers/machines/{id}", async (HttpRequest r, string id) =>
            {
                var body = await Body(r);
                lock (gate)
                {
                    var m = Machine(id) ?? (JsonObject)(Section("machines")[id] = new JsonObject())!;
                    m["machinetype"] = body["machinetype"]?.DeepClone();
                    m["status"] = 0;
                    return Json(m.DeepClone());
                }
            });
            app.MapGet("printers/machines/{id}", (string id) => { lock (gate) return Json(new JsonObject { ["status"] = (int?)Machine(id)?["status"] ?? 1 }); });
            app.MapPut("printers/machines/{id}/revoke", (string id) =>
            {
                lock (gate)
                {
                    if (Machine(id) is not JsonObject m || (int?)m["status"] != 0) return Results.NotFound();
                    m["status"] = 1;
                    return Json(m.DeepClone());
                }
            });
            // Uploads from the IoT Hub direct methods, kept on the machine: localdata and spotparameters
            app.MapPut("printers/machines/{id}/{kind:regex(^(localdata|spotparameters)$)}", async (HttpRequest r, string id, string kind) =>
            {
                var body = await Body(r);
                lock (gate)
                {
                    if (Machine(id) is not JsonObject m) return Results.NotFound();
                    m[kind] = body["values"]?.DeepClone();
                    return Json(m.DeepClone());
                }
            });
            app.MapGet("printers/machine/nickname", (HttpRequest r) =>
            {
                lock (gate) return Json(new JsonArray(Split(r.Query["machineid"])
                    .Where(id => Machine(id) is JsonObject m && (int?)m["status"] == 0 && m["nickname"] is not null)
                    .Select(id => (JsonNode)new JsonObject { ["machineid"] = id, ["nickname"] = Machine(id)!["nickname"]!.DeepClone() }).ToArray()));
            });

            // What's new link per language (falls back to en-US) and the pages it points at
            app.MapGet("whatsnew", (HttpRequest r) =>
            {
                lock (gate)
                {
                    var links = Section("whatsnew");
                    var url = (string?)(links[r.Query["language"].ToString()] ?? links["en-US"]);
                    return url is null ? Results.NotFound() : Json(new JsonObject { ["url"] = Abs(r, url) });
                }
            });
            app.MapGet("pages/{name}", (string name) => { lock (gate) return (string?)Section("pages")[name] is string html ? Results.Content(html, "text/html") : Results.NotFound(); });

            // USB driver list and default apps
            app.MapGet("usbdriver/list", (HttpRequest r) =>
            {
                lock (gate) return Json(new JsonArray((state["usbdrivers"] as JsonArray ?? []).OfType<JsonObject>()
                    .Select(d => (JsonNode)new JsonObject { ["view"] = d["view"]?.DeepClone(), ["url"] = Abs(r, (string?)d["url"]) }).ToArray()));
            });
            app.MapGet("dll/defaultapp", (HttpRequest r) =>
            {
                lock (gate) return Section("defaultapps")[r.Query["platform"].ToString()] is JsonArray a ? Json(new JsonObject { ["defaultApps"] = a.DeepClone() }) : Results.NotFound();
            });

            // Plug-in files: versions, download addresses (series), base64 contents and the full list (default)
            app.MapGet("dlls/{kind}/{container}/file/{what}", (HttpRequest r, string kind, string container, string what) =>
            {
                if (Folder(kind, container) is not string dir) return Results.NotFound();
                var names = (what == "list" ? Directory.GetFiles(dir).Select(Path.GetFileName) : Split(r.Query["filenames"]))
                    .Where(n => n != "versions.json" && Path.GetFileName(n) == n && File.Exists(Path.Combine(dir, n!))).Select(n => n!);
                Func<string, JsonObject>? item = (kind, what) switch
                {
                    (_, "version") or ("default", "list") => n => new JsonObject { ["filename"] = n, ["version"] = Version(dir, n) },
                    ("series", "url") => n => new JsonObject { ["url"] = $"{r.Scheme}://{r.Host}/files/series/{container}/{Uri.EscapeDataString(n)}", ["filename"] = n },
                    ("default", "binary") => n => new JsonObject { ["filename"] = n, ["binary"] = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, n))) },
                    _ => null,
                };
                return item is null ? Results.NotFound() : Json(new JsonArray(names.Select(n => (JsonNode)item(n)).ToArray()));
            });
            app.MapGet("files/{**path}", (string path) =>
            {
                var full = Path.GetFullPath(Path.Combine(dlls, path));
                return full.StartsWith(dlls + Path.DirectorySeparatorChar) && File.Exists(full) ? Results.File(full, "application/octet-stream") : Results.NotFound();
            });

            // Directory: sign-in name of a mail address
            app.MapGet("users", (HttpRequest r) =>
            {
                lock (gate) return (string?)Section("users")[r.Query["mail"].ToString().ToLowerInvariant()] is string name ? Json(new JsonObject { ["username"] = name }) : Results.NotFound();
            });

            // Notifications: kept in the order received
            app.MapPost("notifications", async (HttpRequest r) =>
            {
                var body = await Body(r);
                lock (gate)
                {
                    var list = state["notifications"] as JsonArray ?? (JsonArray)(state["notifications"] = new JsonArray())!;
                    list.Add(body);
                    return Json(new JsonObject { ["count"] = list.Count });
                }
            });
            app.MapGet("notifications", () => { lock (gate) return Json(state["notifications"]?.DeepClone() ?? new JsonArray()); });
            return app;
        }

        static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");

        static IResult Merge(JsonObject target, JsonObject values, object gate)
        {
            lock (gate)
            {
                foreach (var (key, value) in values) target[key] = value?.DeepClone();
                return Json(target.DeepClone());
            }
        }

        static async Task<JsonObject> Body(HttpRequest r)
        {
            try { return await r.ReadFromJsonAsync<JsonObject>() ?? []; }
            catch (Exception) { return []; }
        }

        static string[] Split(Microsoft.Extensions.Primitives.StringValues value) =>
            value.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        static string Abs(HttpRequest r, string? url) => url is not null && url.StartsWith('/') ? $"{r.Scheme}://{r.Host}{url}" : url ?? string.Empty;

        static string Version(string dir, string name)
        {
            var versions = Path.Combine(dir, "versions.json");
            if (File.Exists(versions) && JsonNode.Parse(File.ReadAllText(versions))?[name] is JsonNode v) return v.ToString();
            return FileVersionInfo.GetVersionInfo(Path.Combine(dir, name)).FileVersion is { Length: > 0 } fv ? fv : "0.0.0.0";
        }
    }
}
