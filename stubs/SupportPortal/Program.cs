// Stands in for the Customer Support Portal, the web service that the app's EWService
// (003_Phx42/src/Services/EWService.cs) calls: it answers the same JSON API under /api on
// 127.0.0.1 from state kept in memory, seeded from portal-data.json beside it.
// Start: dotnet run --project stubs/SupportPortal [-- PORT]  (or PHX42_PORTAL_PORT; default 5042).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

SupportPortal.Build(int.Parse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("PHX42_PORTAL_PORT") ?? "5042")).Run();

public static class SupportPortal
{
    /// <summary>
    /// The portal on http://127.0.0.1:{port}, with a fresh copy of the seed data.
    /// </summary>
    public static WebApplication Build(int port)
    {
        var db = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "portal-data.json"))).AsObject();
        foreach (var unit in db["Units"].AsArray().Select(u => u.AsObject()))
            foreach (var field in db["UnitDefaults"].AsObject())
                if (!unit.ContainsKey(field.Key)) unit[field.Key] = field.Value?.DeepClone();

        JsonArray List(string name) => db[name].AsArray();
        JsonObject Find(string list, string key, string value) =>
            List(list).FirstOrDefault(n => string.Equals((string)n[key], value, StringComparison.OrdinalIgnoreCase))?.AsObject();
        JsonObject Unit(string serial) => Find("Units", "Phx42SerialNumber", serial);
        JsonObject UserOf(HttpContext c) => c.Items["user"] as JsonObject;
        JsonObject[] SitesOf(HttpContext c) =>
            List("Sites").Select(s => s.AsObject()).Where(s => UserOf(c)["Sites"].AsArray().Any(id => (string)id == (string)s["Id"])).ToArray();
        JsonObject Obj(params (string key, JsonNode value)[] fields) =>
            new JsonObject(fields.Select(f => new System.Collections.Generic.KeyValuePair<string, JsonNode>(f.key, f.value?.DeepClone())));
        IResult NotFound(string what) => Results.NotFound($"No {what}");
        JsonObject Credentials(string auth)
        {
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring("Basic ".Length))).Split(':', 2);
                return List("Users").FirstOrDefault(u => string.Equals((string)u["UserName"], pair[0], StringComparison.OrdinalIgnoreCase)
                    && (string)u["Password"] == WebUtility.UrlDecode(pair[1]))?.AsObject();
            }
            catch (Exception) { return null; }
        }

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var gate = new SemaphoreSlim(1);
        // One request at a time. Credentials, when sent, must be right; the user they name is kept
        // for the routes that need one.
        app.Use(async (c, next) =>
        {
            await gate.WaitAsync();
            try
            {
                var auth = c.Request.Headers.Authorization.ToString();
                if (auth.Length > 0 && (c.Items["user"] = Credentials(auth)) == null)
                {
                    c.Response.StatusCode = 401;
                    return;
                }
                await next(c);
            }
            finally { gate.Release(); }
        });

        var api = app.MapGroup("/api");
        var user = api.MapGroup("").AddEndpointFilter(async (c, next) => UserOf(c.HttpContext) == null ? Results.Unauthorized() : await next(c));

        user.MapPost("/login", () => Results.NoContent());
        user.MapGet("/user", (HttpContext c) => Results.Json(UserOf(c)["UserInfo"]));
        user.MapGet("/sites", (HttpContext c) =>
            Results.Json(new JsonArray(SitesOf(c).Select(s => (JsonNode)Obj(("Id", s["Id"]), ("SiteId", s["SiteId"]))).ToArray())));
        user.MapGet("/sites/{id}/address", (HttpContext c, string id) =>
        {
            var site = SitesOf(c).FirstOrDefault(s => (string)s["Id"] == id);
            if (site == null) return NotFound("site " + id);
            var address = site["Address"]?.DeepClone().AsObject() ?? new JsonObject();
            address["Id"] = id;
            address["SiteId"] = (string)site["SiteId"];
            return Results.Json(address);
        });
        user.MapPut("/sites/{id}/address", (HttpContext c, string id, JsonObject address) =>
        {
            var site = SitesOf(c).FirstOrDefault(s => (string)s["Id"] == id);
            if (site == null) return NotFound("site " + id);
            address.Remove("Id");
            address.Remove("SiteId");
            address.Remove("FullAddress");
            site["Address"] = address;
            return Results.NoContent();
        });

        api.MapGet("/productsettings", () => Results.Json(db["ProductSettings"]));
        api.MapGet("/units/{serial}", (string serial) => Unit(serial) is JsonObject unit ? Results.Json(unit) : NotFound("unit settings for " + serial));
        api.MapGet("/units/bymac/{mac}", (string mac) =>
            Find("Units", "Mac", mac) is JsonObject unit ? Results.Json(Obj(("Phx42SerialNumber", unit["Phx42SerialNumber"]))) : NotFound("unit with MAC ending " + mac));
        // What the app reports about a unit: last four MAC characters, firmware, last calibration,
        // P2InH read from it, and the no-filter vacuum (P2InHigh, with ResetP2InH to apply it).
        string[] reportable = { "Mac", "Firmware", "DateLastCal", "P2InH", "P2InHigh", "ResetP2InH" };
        api.MapMethods("/units/{serial}", new[] { "PATCH" }, (string serial, JsonObject fields) =>
        {
            var unit = Unit(serial);
            if (unit == null) return NotFound("unit settings for " + serial);
            if (fields.Any(f => !reportable.Contains(f.Key))) return Results.BadRequest("Only these can be updated: " + string.Join(", ", reportable));
            foreach (var f in fields) unit[f.Key] = f.Value?.DeepClone();
            return Results.NoContent();
        });
        api.MapDelete("/units/{serial}/battparams", (string serial) =>
        {
            var unit = Unit(serial);
            if (unit == null) return NotFound("unit settings for " + serial);
            unit.Remove("battParams");
            return Results.NoContent();
        });
        api.MapPost("/recentunits", (JsonArray seen) =>
        {
            var ids = new JsonArray();
            foreach (var s in seen)
            {
                var entry = s.DeepClone().AsObject();
                entry["Id"] = List("RecentUnits").Count + 1;
                List("RecentUnits").Add(entry);
                ids.Add(List("RecentUnits").Count);
                if (Unit((string)s["SerialId"]) is JsonObject unit) unit["LastSeen"] = s.DeepClone();
            }
            return Results.Json(ids);
        });

        user.MapPost("/issues", (HttpContext c, JsonObject issue) =>
        {
            if (!SitesOf(c).Any(s => (string)s["SiteId"] == (string)issue["SiteId"])) return Results.BadRequest($"Unknown site {issue["SiteId"]}");
            issue["Id"] = $"EW-{List("Issues").Count + 1001}";
            issue["UserName"] = (string)UserOf(c)["UserName"];
            issue["Created"] = DateTime.UtcNow;
            issue["ProductIssueIds"] = new JsonArray();
            issue["Uploads"] = new JsonArray();
            List("Issues").Add(issue);
            return Results.Json(Obj(("Id", issue["Id"])));
        });
        user.MapGet("/issues/{id}", (string id) => Find("Issues", "Id", id) is JsonObject issue ? Results.Json(issue) : NotFound("issue " + id));
        user.MapPut("/issues/{id}/productissues", (string id, JsonArray productIssueIds) =>
        {
            var issue = Find("Issues", "Id", id);
            if (issue == null) return NotFound("issue " + id);
            issue["ProductIssueIds"] = productIssueIds;
            return Results.NoContent();
        });
        api.MapPost("/uploads", (JsonObject upload) =>
        {
            var issueId = (string)upload["IssueId"];
            var issue = issueId == null ? null : Find("Issues", "Id", issueId);
            if (issueId != null && issue == null) return NotFound("issue " + issueId);
            upload["Id"] = List("Uploads").Count + 1;
            upload["Size"] = Convert.FromBase64String((string)upload["Content"] ?? "").Length;
            upload["Received"] = DateTime.UtcNow;
            List("Uploads").Add(upload);
            issue?["Uploads"].AsArray().Add(Obj(("Id", upload["Id"]), ("FileName", upload["FileName"]), ("LogFileType", upload["LogFileType"]), ("Size", upload["Size"])));
            return Results.Json(Obj(("Id", upload["Id"])));
        });
        api.MapGet("/uploads/{id:int}", (int id) => id >= 1 && id <= List("Uploads").Count ? Results.Json(List("Uploads")[id - 1]) : NotFound($"upload {id}"));

        api.MapGet("/firmware", () => Results.Json(new JsonArray(List("Firmware").Select(f =>
        {
            var version = f.DeepClone().AsObject();
            version.Remove("File");
            return (JsonNode)version;
        }).ToArray())));
        api.MapGet("/firmware/{id}/file", (string id, string checksum) =>
        {
            var version = Find("Firmware", "Id", id);
            if (version == null) return NotFound("firmware " + id);
            if (!string.Equals((string)version["CheckSum"], checksum, StringComparison.OrdinalIgnoreCase)) return Results.Conflict($"Checksum does not match firmware {id}");
            return Results.Json(Obj(("Id", id), ("Content", Convert.ToBase64String(Encoding.UTF8.GetBytes((string)version["File"])))));
        });
        return app;
    }
}
