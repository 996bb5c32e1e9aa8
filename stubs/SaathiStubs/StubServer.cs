// STAND-IN for the servers that can't be had here: the cloud relay with the CA's desktop behind
// it, the licence server (which always refuses a pair code) and the update server. Everything is
// kept in memory, and it listens on 127.0.0.1 only.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SaathiStubs;

public sealed class StubServer : IDisposable
{
    private sealed class Pair { public string PhoneId = "", TokenHash = "", Name = ""; }
    private sealed class Submission
    {
        public string Id = "", PairId = "", Kind = "", FileName = "", ContentType = "", Status = "queued";
        public string? Note, VoucherNo, ReviewedAt;
        public DateTime ReceivedAt;
        public byte[] Bytes = Array.Empty<byte>();
    }
    private sealed class Reminder { public long Id; public string Kind = "", Message = "", FlaggedBy = "", FlaggedAt = ""; public bool Completed; }

    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTime> _invites = new();
    private readonly Dictionary<string, Pair> _pairs = new();
    private readonly List<Submission> _submissions = new();
    private readonly List<Reminder> _reminders = new();
    private readonly string _updateVersion;
    private int _nextId;

    public string BaseUrl { get; }
    private readonly string _installId = "iid-" + Guid.NewGuid().ToString("N")[..8];
    private const string Company = "Demo Traders Pvt Ltd";

    public StubServer(int port, string updateVersion)
    {
        BaseUrl = "http://127.0.0.1:" + port;
        _updateVersion = updateVersion;
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public void Start()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    public void Dispose() => _listener.Close();

    /// <summary>A fresh invite link, as a paired desktop shows to invite another device.</summary>
    public string NewInviteLink()
    {
        var ott = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        lock (_gate) _invites[ott] = DateTime.UtcNow;
        return $"casaathi://pair?mode=internet&relay={Uri.EscapeDataString(BaseUrl)}&iid={_installId}" +
               $"&ott={Uri.EscapeDataString(ott)}&role=Accountant&company={Uri.EscapeDataString(Company)}";
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        try
        {
            var seg = req.Url!.AbsolutePath.Trim('/').Split('/');
            JsonElement body = default;
            if (req.HasEntityBody)
            {
                using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                var text = reader.ReadToEnd();
                if (text.Length > 0) body = JsonDocument.Parse(text).RootElement;
            }
            var route = req.HttpMethod + " " + string.Join("/", seg.Take(seg[0] == "api" ? 3 : 2));
            lock (_gate)
            {
                switch (route)
                {
                    case "POST api/v1/tbb":
                        Reply(res, 404, new { success = false, errorCode = "PAIR_TOKEN_NOT_FOUND", errorMessage = "Pair code not found." });
                        break;
                    case "POST api/v1/install":
                        RedeemInvite(res, body);
                        break;
                    case "GET api/v1/updates":
                        var size = new FileInfo(InstallerPath).Length;
                        Reply(res, 200, new
                        {
                            version = _updateVersion, releasedAt = File.GetLastWriteTimeUtc(InstallerPath), sizeBytes = size,
                            notes = new[] { "Update " + _updateVersion + " for " + seg[3] }, mandatory = false,
                            downloadUrl = BaseUrl + "/downloads/SaathiInstaller.exe",
                        });
                        break;
                    case "GET downloads/SaathiInstaller.exe":
                        Bytes(res, File.ReadAllBytes(InstallerPath), "application/octet-stream", "SaathiInstaller.exe");
                        break;
                    case "POST ca/invites":
                        Reply(res, 200, new { link = NewInviteLink() });
                        break;
                    case "POST ca/reminders":
                        var r = new Reminder
                        {
                            Id = ++_nextId, Kind = body.GetProperty("reminderKind").GetString()!,
                            Message = body.GetProperty("messageTemplate").GetString()!,
                            FlaggedBy = body.GetProperty("flaggedBy").GetString()!, FlaggedAt = DateTime.UtcNow.ToString("o"),
                        };
                        _reminders.Add(r);
                        Reply(res, 200, ReminderJson(r));
                        break;
                    case "POST ca/submissions":
                        Review(res, seg[2], body);
                        break;
                    default:
                        if (seg.Length >= 5 && seg[0] == "api" && seg[2] == "pairs") Device(req, res, seg, body);
                        else Reply(res, 404, new { errorCode = "NOT_FOUND" });
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            Reply(res, 400, new { errorCode = "BAD_REQUEST", errorMessage = ex.Message });
        }
    }

    private static string InstallerPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SaathiInstaller.exe");

    private void RedeemInvite(HttpListenerResponse res, JsonElement body)
    {
        var ott = body.GetProperty("ott").GetString() ?? "";
        if (!_invites.TryGetValue(ott, out var issued) || DateTime.UtcNow - issued > TimeSpan.FromMinutes(5))
        {
            Reply(res, 410, new { errorCode = "OTT_INVALID_OR_EXPIRED", errorMessage = "Invite unknown, used or expired." });
            return;
        }
        _invites.Remove(ott);
        var pairId = "pair-" + Guid.NewGuid().ToString("N")[..10];
        var pair = new Pair
        {
            PhoneId = body.GetProperty("phoneId").GetString()!, TokenHash = body.GetProperty("deviceTokenHash").GetString()!,
            Name = body.TryGetProperty("userFullName", out var n) ? n.GetString() ?? "" : "",
        };
        _pairs[pairId] = pair;
        Console.WriteLine($"Paired {pairId} for {pair.Name} ({pair.PhoneId})");
        Reply(res, 200, new { pairId, installId = _installId, relayBaseUrl = BaseUrl, role = "Accountant", tallyCompany = Company });
    }

    private void Device(HttpListenerRequest req, HttpListenerResponse res, string[] seg, JsonElement body)
    {
        var auth = req.Headers["Authorization"] ?? "";
        if (!_pairs.TryGetValue(seg[3], out var pair) || !auth.StartsWith("Bearer ") || Sha256Hex(auth[7..]) != pair.TokenHash)
        {
            Reply(res, 401, new { errorCode = "UNAUTHORIZED", errorMessage = "This PC isn't paired with the relay." });
            return;
        }
        var pairId = seg[3];
        var rest = req.HttpMethod + " " + string.Join("/", seg.Skip(4));
        if (rest == "GET submissions")
            Reply(res, 200, new { items = _submissions.Where(s => s.PairId == pairId).Select(s => SubmissionJson(s, pair)).ToList() });
        else if (rest == "POST submissions")
        {
            var s = new Submission
            {
                Id = "sub-" + ++_nextId, PairId = pairId, Kind = body.GetProperty("kind").GetString()!,
                Note = body.GetProperty("note").GetString(), FileName = body.GetProperty("fileName").GetString()!,
                ContentType = body.GetProperty("contentType").GetString()!,
                Bytes = Convert.FromBase64String(body.GetProperty("dataBase64").GetString()!), ReceivedAt = DateTime.UtcNow,
            };
            _submissions.Add(s);
            Console.WriteLine($"Received {s.Id} from {pair.Name}: {s.Kind} {s.FileName} ({s.Bytes.Length} bytes)");
            Reply(res, 200, SubmissionJson(s, pair));
        }
        else if (seg.Length == 7 && rest.StartsWith("GET submissions/") && seg[6] == "document" &&
                 _submissions.FirstOrDefault(x => x.Id == seg[5] && x.PairId == pairId) is { } doc)
            Bytes(res, doc.Bytes, doc.ContentType, doc.FileName);
        else if (rest == "GET reminders")
            Reply(res, 200, new { items = _reminders.Where(r => !r.Completed).Select(ReminderJson).ToList() });
        else if (seg.Length == 7 && rest.StartsWith("POST reminders/") && seg[6] == "complete" &&
                 _reminders.FirstOrDefault(x => x.Id.ToString() == seg[5]) is { } rem)
        {
            rem.Completed = true;
            Reply(res, 200, new { success = true });
        }
        else Reply(res, 404, new { errorCode = "NOT_FOUND", errorMessage = "Not found." });
    }

    private void Review(HttpListenerResponse res, string id, JsonElement body)
    {
        var s = _submissions.FirstOrDefault(x => x.Id == id);
        if (s is null) { Reply(res, 404, new { errorCode = "NOT_FOUND" }); return; }
        if (body.TryGetProperty("status", out var st)) s.Status = st.GetString()!;
        if (body.TryGetProperty("note", out var n)) s.Note = n.GetString();
        if (body.TryGetProperty("reviewedVoucherNo", out var v)) s.VoucherNo = v.GetString();
        s.ReviewedAt = DateTime.UtcNow.ToString("o");
        Reply(res, 200, SubmissionJson(s, _pairs[s.PairId]));
    }

    private object SubmissionJson(Submission s, Pair pair) => new
    {
        id = s.Id, period = s.ReceivedAt.ToString("yyyy-MM"), kind = s.Kind, status = s.Status,
        receivedAt = s.ReceivedAt.ToString("o"), note = s.Note, byteSize = s.Bytes.Length, contentType = s.ContentType,
        reviewedVoucherNo = s.VoucherNo, reviewedAt = s.ReviewedAt, uploaderName = pair.Name,
        photoUrl = $"{BaseUrl}/api/v1/pairs/{s.PairId}/submissions/{s.Id}/document",
    };

    private static object ReminderJson(Reminder r) => new
    {
        id = r.Id, reminderKind = r.Kind, messageTemplate = r.Message, flaggedBy = r.FlaggedBy, flaggedAt = r.FlaggedAt,
    };

    private static string Sha256Hex(string value)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b => b.ToString("x2")));
    }

    private static void Reply(HttpListenerResponse res, int status, object body) =>
        Bytes(res, JsonSerializer.SerializeToUtf8Bytes(body, JsonOpts), "application/json", null, status);

    private static void Bytes(HttpListenerResponse res, byte[] bytes, string contentType, string? fileName, int status = 200)
    {
        res.StatusCode = status;
        res.ContentType = contentType;
        if (fileName is not null) res.AddHeader("Content-Disposition", $"attachment; filename=\"{fileName}\"");
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
        res.Close();
    }
}
