// Stand-in for AppBack's own server on HttpListener: a per-phone download allowance that is never given (0 free, 0 paid), payments that stay pending until a test calls MarkPaid, tariffs, and updates and files from its data folder.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseServer;

/// <summary>
/// Serves the app's server API on one prefix (the root of a host). Phones and payments live in
/// state.json in the data folder; tariffs come from tariffs.json there, else the one beside this
/// assembly; `files/…` serves the data folder and `api/update` its newest `releases/AppBack-X.Y.Z.zip`.
/// </summary>
public sealed class StubServer(string dataDir) : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
    private readonly HttpListener _listener = new();
    private readonly object _lock = new();
    private State? _state;

    public string DataDir { get; } = Path.GetFullPath(dataDir);

    private string StateFile => Path.Combine(DataDir, "state.json");

    public sealed class Device
    {
        public string Udid { get; set; } = "";
        public string? Name { get; set; }
        public string? Model { get; set; }
        public string? IosVersion { get; set; }
        /// <summary>This server gives no free downloads and no unlimited phones.</summary>
        public int FreeDownloadsLeft => 0;
        public bool Unlimited => false;
        public int PaidDownloadsLeft { get; set; }
        public int TotalDownloads { get; set; }
    }

    public sealed class Payment
    {
        public int Id { get; set; }
        public string Udid { get; set; } = "";
        public int Downloads { get; set; }
        public bool Paid { get; set; }
    }

    public sealed record Tariff(int Id, string Title, int Downloads, decimal Price);

    private sealed class State
    {
        public Dictionary<string, Device> Devices { get; set; } = [];
        public List<Payment> Payments { get; set; } = [];
    }

    private sealed record Request(string? Udid, int TariffId, string? Name, string? Model, string? IosVersion);

    public void Start(string prefix)
    {
        _state = File.Exists(StateFile) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile), Json) : new State();
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            while (true)
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(() => Handle(context));
            }
        });
    }

    /// <summary>Settles a pending payment as paid and credits its downloads to the phone; false when there is none to settle.</summary>
    public bool MarkPaid(int paymentId)
    {
        lock (_lock)
        {
            var payment = _state!.Payments.FirstOrDefault(p => p.Id == paymentId);
            if (payment == null || payment.Paid) return false;
            payment.Paid = true;
            _state.Devices[payment.Udid].PaidDownloadsLeft += payment.Downloads;
            Save();
            return true;
        }
    }

    public void Dispose() => _listener.Close();

    private void Handle(HttpListenerContext context)
    {
        var response = context.Response;
        var url = context.Request.Url!;
        var site = url.GetLeftPart(UriPartial.Authority);
        var parts = Uri.UnescapeDataString(url.AbsolutePath).Trim('/').Split('/');
        try
        {
            lock (_lock)
            {
                var body = context.Request.HasEntityBody ? JsonSerializer.Deserialize<Request>(context.Request.InputStream, Json) : null;
                var device = _state!.Devices.GetValueOrDefault(body?.Udid ?? (parts is ["api", "devices", var udid] ? udid : ""));
                switch (context.Request.HttpMethod, parts)
                {
                    case ("POST", ["api", "devices", "register"]) when !string.IsNullOrWhiteSpace(body?.Udid):
                        device ??= _state.Devices[body.Udid] = new Device { Udid = body.Udid };
                        (device.Name, device.Model, device.IosVersion) = (body.Name, body.Model, body.IosVersion);
                        Save();
                        Send(response, 200, device);
                        break;
                    case ("GET", ["api", "devices", _]) when device != null:
                        Send(response, 200, device);
                        break;
                    case ("POST", ["api", "downloads"]) when device != null:
                        if (device.PaidDownloadsLeft > 0)
                        {
                            device.PaidDownloadsLeft--;
                            device.TotalDownloads++;
                            Save();
                            Send(response, 200, new { allowed = true, paymentRequired = false, message = "Скачивание засчитано.", tariffs = Array.Empty<Tariff>(), device });
                        }
                        else
                        {
                            Send(response, 402, new { allowed = false, paymentRequired = true, message = "Скачивания на этом iPhone закончились: купите пакет.", tariffs = Tariffs(), device });
                        }
                        break;
                    case ("GET", ["api", "tariffs"]):
                        Send(response, 200, Tariffs());
                        break;
                    case ("POST", ["api", "payments"]) when device != null:
                        var tariff = Tariffs().FirstOrDefault(t => t.Id == body!.TariffId);
                        if (tariff == null)
                        {
                            Send(response, 400, new { error = "Нет такого тарифа." });
                            break;
                        }
                        var payment = new Payment { Id = _state.Payments.Count + 1, Udid = device.Udid, Downloads = tariff.Downloads };
                        _state.Payments.Add(payment);
                        Save();
                        Send(response, 200, new { paymentId = payment.Id, confirmationUrl = $"{site}/pay/{payment.Id}" });
                        break;
                    case ("GET", ["api", "payments", var id]) when _state.Payments.FirstOrDefault(p => p.Id.ToString() == id) is { } found:
                        Send(response, 200, new { paid = found.Paid, status = found.Paid ? "succeeded" : "pending", tariffs = Tariffs() });
                        break;
                    case ("GET", ["pay", var id]):
                        Send(response, 200, $"<html><meta charset=\"utf-8\"><body><h1>Платёж №{WebUtility.HtmlEncode(id)}</h1>" +
                            "<p>Оплата здесь не принимается: это тестовая замена сервера AppBack. Платёж остаётся в ожидании.</p></body></html>", "text/html; charset=utf-8");
                        break;
                    case ("GET", ["api", "update"]) when NewestRelease() is { } release:
                        var notes = Path.ChangeExtension(release.File, ".txt");
                        Send(response, 200, new { version = release.Version, url = $"{site}/files/releases/{Path.GetFileName(release.File)}",
                            notes = File.Exists(notes) ? File.ReadAllText(notes) : null });
                        break;
                    case ("GET", ["files", .. var rest]) when Path.GetFullPath(Path.Combine(DataDir, string.Join('/', rest))) is var file
                        && file.StartsWith(DataDir + Path.DirectorySeparatorChar) && File.Exists(file):
                        using (var stream = File.OpenRead(file))
                        {
                            response.ContentType = "application/octet-stream";
                            response.ContentLength64 = stream.Length;
                            stream.CopyTo(response.OutputStream);
                        }
                        break;
                    default:
                        Send(response, 404, new { allowed = false, error = "Не найдено: устройство не зарегистрировано, нет платежа или файла." });
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            Send(response, 500, new { error = ex.Message });
        }
        finally
        {
            response.Close();
        }
    }

    private List<Tariff> Tariffs()
    {
        var file = Path.Combine(DataDir, "tariffs.json");
        if (!File.Exists(file)) file = Path.Combine(AppContext.BaseDirectory, "tariffs.json");
        return JsonSerializer.Deserialize<List<Tariff>>(File.ReadAllText(file), Json)!;
    }

    private (string File, string Version)? NewestRelease()
    {
        var folder = Path.Combine(DataDir, "releases");
        if (!Directory.Exists(folder)) return null;
        var releases = Directory.GetFiles(folder, "AppBack-*.zip")
            .Select(file => (File: file, Version: Path.GetFileNameWithoutExtension(file)["AppBack-".Length..]))
            .Where(release => Version.TryParse(release.Version, out _))
            .ToList();
        return releases.Count == 0 ? null : releases.MaxBy(release => Version.Parse(release.Version));
    }

    private void Save()
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(StateFile, JsonSerializer.Serialize(_state, Json));
    }

    private static void Send(HttpListenerResponse response, int status, object body, string contentType = "application/json; charset=utf-8")
    {
        var bytes = body is string html ? Encoding.UTF8.GetBytes(html) : JsonSerializer.SerializeToUtf8Bytes(body, Json);
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }
}
