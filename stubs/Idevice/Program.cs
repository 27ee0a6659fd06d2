// Stand-in for an iPhone on USB and libimobiledevice's idevice_id, ideviceinfo and ideviceinstaller: the phone is device.json in IDEVICE_DIR.
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
var file = Path.Combine(Environment.GetEnvironmentVariable("IDEVICE_DIR") ?? ".", "device.json");
var phone = File.Exists(file) ? JsonSerializer.Deserialize<Phone>(File.ReadAllText(file), json)! : null;
var tool = Assembly.GetEntryAssembly()!.GetName().Name;

if (tool == "idevice_id")
{
    if (phone is not null) Console.WriteLine(phone.Udid);
    return 0;
}
var udid = Option("-u");
if (phone is null || (udid is not null && udid != phone.Udid))
    return Fail(udid is null ? "No device found." : $"Device {udid} not found!");

if (tool == "ideviceinfo")
{
    // Only these five keys are printed, while the real ideviceinfo prints the phone's full list of
    // values.
    Console.WriteLine($"DeviceName: {phone.Name}\nProductType: {phone.ProductType}\nProductVersion: {phone.ProductVersion}\nSerialNumber: {phone.SerialNumber}\nUniqueDeviceID: {phone.Udid}");
    return 0;
}
if (args.Contains("-l"))
{
    Console.WriteLine("CFBundleIdentifier, CFBundleVersion, CFBundleDisplayName");
    foreach (var app in phone.Apps) Console.WriteLine($"{app.BundleId}, \"{app.Version}\", \"{app.Name}\"");
    return 0;
}
if (Option("-U") is { } bundleId)
{
    if (phone.Apps.RemoveAll(a => a.BundleId == bundleId) == 0) return Fail($"{bundleId} is not installed.");
    Save();
    Console.WriteLine("Uninstall: Complete");
    return 0;
}
if (Option("-i") is { } ipa)
{
    App installed;
    try { installed = ReadIpa(ipa); }
    catch (Exception e) { return Fail(e.Message); }
    Console.WriteLine($"Copying '{ipa}' to device... DONE.");
    foreach (var (step, percent) in new[] { ("CreatingStagingDirectory", 5), ("ExtractingPackage", 15), ("InstallingApplication", 60), ("GeneratingApplicationMap", 90) })
        Console.WriteLine($"Install: {step} ({percent}%)");
    phone.Apps.RemoveAll(a => a.BundleId == installed.BundleId);
    phone.Apps.Add(installed);
    Save();
    Console.WriteLine("Install: Complete");
    return 0;
}
return Fail("Unknown command.");

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

int Fail(string message)
{
    Console.Error.WriteLine("ERROR: " + message);
    return 1;
}

void Save() => File.WriteAllText(file, JsonSerializer.Serialize(phone, json));

// Reads Payload/<X>.app/Info.plist (an XML plist) from the .ipa zip.
static App ReadIpa(string path)
{
    using var zip = ZipFile.OpenRead(path);
    var entry = zip.Entries.FirstOrDefault(e => Regex.IsMatch(e.FullName, @"^Payload/[^/]+\.app/Info\.plist$"))
        ?? throw new InvalidDataException("could not locate Info.plist in archive!");
    using var stream = entry.Open();
    // Info.plist is read only as XML, so a binary plist, which ideviceinstaller accepts, makes
    // this load throw and the install end with ERROR.
    var items = XDocument.Load(stream).Root!.Element("dict")!.Elements().ToList();
    var values = items.Zip(items.Skip(1)).Where(pair => pair.First.Name == "key").ToDictionary(pair => pair.First.Value, pair => pair.Second.Value);
    return new App(values.GetValueOrDefault("CFBundleIdentifier") ?? throw new InvalidDataException("Info.plist has no CFBundleIdentifier."),
        values.GetValueOrDefault("CFBundleDisplayName") ?? "", values.GetValueOrDefault("CFBundleShortVersionString") ?? "");
}

sealed class Phone
{
    public string Udid { get; set; } = "";
    public string Name { get; set; } = "";
    public string ProductType { get; set; } = "";
    public string ProductVersion { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public List<App> Apps { get; set; } = new();
}

sealed record App(string BundleId, string Name, string Version);
