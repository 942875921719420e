// Stand-in for the research server that Cafeina syncs to: it accepts session uploads, consent
// records, aliases and account deletions, and serves the extraction-params manifest and the
// release record. It exists only for running and testing the program on this machine; it is
// not part of the program.
//
//   dotnet run --project stubs/research-server -- --port 5077 --data /some/folder --key KEY1 [--key KEY2 ...]
//
// State lives in memory and in the data folder (uploads/<UserKey>/<ClientSessionId>.json,
// consents/<UserKey>.json, aliases.json), and is loaded back on start.

using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

int port = 5077;
string dataDir = "";
var keys = new HashSet<string>(StringComparer.Ordinal);
bool usable = args.Length % 2 == 0;
for (int i = 0; usable && i < args.Length; i += 2)
{
    if (args[i] == "--port" && int.TryParse(args[i + 1], out int p)) port = p;
    else if (args[i] == "--data") dataDir = args[i + 1];
    else if (args[i] == "--key") keys.Add(args[i + 1]);
    else usable = false;
}
if (!usable || dataDir.Length == 0)
{
    Console.Error.WriteLine("usage: --port PORT --data FOLDER --key KEY [--key KEY ...]");
    return 2;
}

string uploadsDir = Path.Combine(dataDir, "uploads");
string consentsDir = Path.Combine(dataDir, "consents");
string aliasesPath = Path.Combine(dataDir, "aliases.json");
Directory.CreateDirectory(uploadsDir);
Directory.CreateDirectory(consentsDir);
foreach (string name in new[] { "params.json", "release.json" })
{
    string source = Path.Combine(AppContext.BaseDirectory, name), target = Path.Combine(dataDir, name);
    if (!File.Exists(target) && File.Exists(source)) File.Copy(source, target);
}

// UserKey -> ClientSessionId -> upload body as received.
var uploads = new Dictionary<string, SortedDictionary<long, string>>();
var consents = new Dictionary<string, string>();
var aliases = new Dictionary<string, string>();
foreach (string userDir in Directory.GetDirectories(uploadsDir))
{
    var held = new SortedDictionary<long, string>();
    foreach (string file in Directory.GetFiles(userDir, "*.json"))
        if (long.TryParse(Path.GetFileNameWithoutExtension(file), out long id)) held[id] = File.ReadAllText(file);
    if (held.Count > 0) uploads[Path.GetFileName(userDir)] = held;
}
foreach (string file in Directory.GetFiles(consentsDir, "*.json"))
    consents[Path.GetFileNameWithoutExtension(file)] = File.ReadAllText(file);
if (File.Exists(aliasesPath))
    aliases = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(aliasesPath)) ?? aliases;

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; listener.Stop(); };
Console.WriteLine($"listening on http://127.0.0.1:{port}/");

// One request at a time, on this loop.
while (listener.IsListening)
{
    HttpListenerContext ctx;
    try { ctx = listener.GetContext(); }
    catch (Exception) when (!listener.IsListening) { break; }
    catch (HttpListenerException) { continue; }

    int status;
    byte[] body;
    try { (status, body) = Handle(ctx.Request); }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
    {
        (status, body) = (400, Json(new { error = "bad request body" }));
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine(ex);
        (status, body) = (500, Json(new { error = "internal error" }));
    }
    try
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
    }
    catch (Exception) { } // the client went away, or the listener already answered (e.g. 411)
}
return 0;

(int, byte[]) Handle(HttpListenerRequest req)
{
    string route = req.HttpMethod + " " + req.Url!.AbsolutePath;
    bool open = route is "POST /v1/delete" or "GET /api/v1/params" or "GET /api/v1/release";
    bool keyed = route is "POST /v1/sessions" or "GET /v1/watermarks" or "POST /v1/consents" or "POST /v1/alias";
    if (!open && !keyed) return (404, Json(new { error = "not found" }));
    if (keyed && !keys.Contains(req.Headers["X-Api-Key"] ?? ""))
        return (401, Json(new { error = "unknown access key" }));

    if (route == "GET /api/v1/params" || route == "GET /api/v1/release")
    {
        string file = Path.Combine(dataDir, route.EndsWith("params") ? "params.json" : "release.json");
        return File.Exists(file) ? (200, File.ReadAllBytes(file)) : (404, Json(new { error = "not found" }));
    }
    if (route == "GET /v1/watermarks")
    {
        string? user = req.QueryString["user"];
        if (string.IsNullOrEmpty(user)) return BadRequest("user is required");
        uploads.TryGetValue(user, out var held);
        return (200, Json(new { max_client_session_id = held?.Keys.Last() ?? 0, count = held?.Count ?? 0 }));
    }

    string text;
    using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
    if (JsonNode.Parse(text) is not JsonObject doc) return BadRequest("a JSON object is required");
    string? userKey = Str(doc, "UserKey");
    if (userKey is null || userKey.Length == 0 || userKey is "." or ".." || userKey.IndexOfAny(['/', '\\', '\0']) >= 0)
        return BadRequest("UserKey is required");

    switch (route)
    {
        case "POST /v1/sessions":
        {
            if (doc["ClientSessionId"] is not JsonValue v || !v.TryGetValue(out long id))
                return BadRequest("ClientSessionId is required");
            string dir = Path.Combine(uploadsDir, userKey);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, id + ".json"), text);
            if (!uploads.TryGetValue(userKey, out var held)) uploads[userKey] = held = new();
            held[id] = text;
            return (200, Json(new { ok = true }));
        }
        case "POST /v1/consents":
            if (doc["Records"] is not JsonArray) return BadRequest("Records is required");
            File.WriteAllText(Path.Combine(consentsDir, userKey + ".json"), text);
            consents[userKey] = text;
            return (200, Json(new { ok = true }));
        case "POST /v1/alias":
        {
            string? alias = Str(doc, "Alias");
            if (string.IsNullOrWhiteSpace(alias)) return BadRequest("Alias is required");
            aliases[userKey] = alias;
            File.WriteAllText(aliasesPath, JsonSerializer.Serialize(aliases, new JsonSerializerOptions { WriteIndented = true }));
            return (200, Json(new { ok = true }));
        }
        default: // POST /v1/delete
        {
            string? secret = Str(doc, "DeletionSecret");
            if (secret is null) return BadRequest("DeletionSecret is required");
            if (!uploads.TryGetValue(userKey, out var held)) return (200, Json(new { Ok = true, Deleted = 0 }));
            string hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
            bool match = held.Values.Any(u =>
                string.Equals(Str(JsonNode.Parse(u) as JsonObject, "DeletionSecretHash"), hash, StringComparison.OrdinalIgnoreCase));
            if (!match) return (403, Json(new { Ok = false, Deleted = 0 }));
            Directory.Delete(Path.Combine(uploadsDir, userKey), recursive: true);
            uploads.Remove(userKey);
            return (200, Json(new { Ok = true, Deleted = held.Count }));
        }
    }
}

static string? Str(JsonObject? doc, string name) =>
    doc?[name] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

static (int, byte[]) BadRequest(string message) => (400, Json(new { error = message }));
