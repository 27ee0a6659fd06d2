// Stand-in for ipatool and the App Store behind it: the store is the JSON file named by env IPATOOL_STORE,
// the session lives in .ipatool/session.json under USERPROFILE (or HOME) and holds the email and keychain passphrase.
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

var words = args.TakeWhile(a => !a.StartsWith("--")).ToArray();
var flags = new Dictionary<string, string>();
for (var i = words.Length; i < args.Length; i++)
{
    var name = args[i][2..];
    flags[name] = name is "purchase" or "non-interactive" || i + 1 >= args.Length ? "" : args[++i];
}
string? Flag(string name) => flags.GetValueOrDefault(name);

var storePath = Environment.GetEnvironmentVariable("IPATOOL_STORE") ?? "store.json";
var store = JsonNode.Parse(File.ReadAllText(storePath))!.AsObject();
var home = Environment.GetEnvironmentVariable("USERPROFILE") ?? Environment.GetEnvironmentVariable("HOME") ?? ".";
var sessionFile = Path.Combine(home, ".ipatool", "session.json");
var passphrase = Flag("keychain-passphrase") ?? "";

JsonObject? FindAccount(string? email) => store["accounts"]!.AsArray().Select(a => a!.AsObject())
    .FirstOrDefault(a => string.Equals((string?)a["email"], email, StringComparison.OrdinalIgnoreCase));

// The signed-in account: the session must exist, be sealed with this passphrase and name a store account.
JsonObject SessionAccount()
{
    var session = File.Exists(sessionFile) ? JsonNode.Parse(File.ReadAllText(sessionFile)) : null;
    // The keychain passphrase is stored as is in the session file and only compared here; ipatool
    // itself uses it to unlock its encrypted keychain.
    if (session is null || (string?)session["passphrase"] != passphrase || FindAccount((string?)session["email"]) is not { } account)
        throw new StoreError("not logged in");
    return account;
}

try
{
    var answer = string.Join(' ', words) switch
    {
        "auth login" => Login(),
        "auth info" => Identity(SessionAccount()),
        "auth revoke" => Revoke(),
        "download" => Download(),
        "purchases" => Purchases(),
        _ => throw new StoreError($"unknown command \"{string.Join(' ', words)}\""),
    };
    answer["success"] = true;
    // Every answer is one JSON line and any --format flag is ignored, whereas ipatool prints text
    // unless asked for json.
    Console.WriteLine(answer.ToJsonString());
    return 0;
}
catch (StoreError e)
{
    Console.WriteLine(new JsonObject { ["success"] = false, ["error"] = e.Message }.ToJsonString());
    return 1;
}

JsonObject Login()
{
    var account = FindAccount(Flag("email"));
    if (account is null || (string?)account["password"] != Flag("password"))
        throw new StoreError("failed to log in: the Apple ID or password is incorrect");
    if (!string.IsNullOrEmpty((string?)account["authCode"]) && (string?)account["authCode"] != Flag("auth-code"))
        throw new StoreError("2FA code is required; run the command again and supply a code using the `--auth-code` flag");
    Directory.CreateDirectory(Path.GetDirectoryName(sessionFile)!);
    File.WriteAllText(sessionFile, new JsonObject { ["email"] = (string?)account["email"], ["passphrase"] = passphrase }.ToJsonString());
    return Identity(account);
}

JsonObject Identity(JsonObject account) => new() { ["email"] = (string?)account["email"], ["name"] = (string?)account["name"] };

JsonObject Revoke()
{
    File.Delete(sessionFile);
    return new JsonObject();
}

JsonObject Download()
{
    var account = SessionAccount();
    var app = store["apps"]!.AsArray().Select(a => a!.AsObject()).FirstOrDefault(a => Flag("app-id") is { } id
        ? a["id"]!.ToString() == id : (string?)a["bundleID"] == Flag("bundle-identifier"))
        ?? throw new StoreError("app not found");
    var purchases = (account["purchases"] ??= new JsonArray()).AsArray();
    if (!purchases.Any(p => (long)p!["id"]! == (long)app["id"]!))
    {
        if (Flag("purchase") is null || (decimal?)app["price"] != 0) throw new StoreError("license is required");
        purchases.Add(new JsonObject { ["id"] = (long)app["id"]!, ["date"] = DateTimeOffset.UtcNow });
        File.WriteAllText(storePath, store.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    var output = Flag("output") ?? $"{app["bundleID"]}.ipa";
    var plist = new XDocument(new XElement("plist", new XAttribute("version", "1.0"), new XElement("dict",
        new XElement("key", "CFBundleIdentifier"), new XElement("string", (string?)app["bundleID"]),
        new XElement("key", "CFBundleShortVersionString"), new XElement("string", (string?)app["version"]),
        new XElement("key", "CFBundleDisplayName"), new XElement("string", (string?)app["name"]))));
    for (var percent = 0; percent <= 100; percent += 25) Console.Error.WriteLine($"downloading {percent}%");
    using (var zip = ZipFile.Open(output, ZipArchiveMode.Create))
    using (var writer = new StreamWriter(zip.CreateEntry($"Payload/{app["name"]}.app/Info.plist").Open()))
        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + plist.Root);
    return new JsonObject { ["output"] = output };
}

JsonObject Purchases()
{
    var account = SessionAccount();
    var apps = store["apps"]!.AsArray().Select(a => a!.AsObject()).ToList();
    var owned = (account["purchases"]?.AsArray() ?? []).Select(p => (purchase: p!, app: apps.FirstOrDefault(a => (long)a["id"]! == (long)p!["id"]!)))
        .Where(x => x.app is not null).OrderByDescending(x => (DateTimeOffset?)x.purchase["date"]).ToList();
    var page = int.Parse(Flag("page") ?? "1");
    var limit = int.Parse(Flag("limit") ?? "100");
    return new JsonObject
    {
        ["total"] = owned.Count,
        ["apps"] = new JsonArray(owned.Skip((page - 1) * limit).Take(limit).Select(x => (JsonNode)new JsonObject
        {
            ["id"] = (long)x.app!["id"]!, ["bundleID"] = (string?)x.app["bundleID"], ["name"] = (string?)x.app["name"],
            ["version"] = (string?)x.app["version"], ["purchaseDate"] = (DateTimeOffset?)x.purchase["date"],
        }).ToArray()),
    };
}

/// <summary>A refusal of the store, printed as the answer's "error".</summary>
sealed class StoreError(string message) : Exception(message);
