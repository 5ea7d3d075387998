// Stand-in for the support broker (api.support-broker.example) that SupportBrokerClient talks to.
// It serves the four calls the client makes on 127.0.0.1 at a free port: POST /api/support/upload/init,
// the presigned PUT of the bundle, POST /api/support/ticket/verify and POST /api/support/ticket.
// Uploaded bundles are written to a folder; tickets and their notes are kept as records.
// Point the program at it with RALVITIX_SUPPORT_BROKER_URL = BaseUrl.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalviTix.Stubs.SupportBroker;

public sealed class SupportBrokerStub : IDisposable
{
    public sealed record Note(string Description, string AttachmentUrl, string? BundleSha256, bool IsPublic);
    public sealed class Ticket
    {
        public int Id { get; init; }
        public string Email { get; init; } = "";
        public string Subject { get; init; } = "";
        public List<Note> Notes { get; } = new();
    }

    private readonly HttpListener _listener = new();
    private readonly string _storeDir;
    private readonly Dictionary<string, string> _pendingUploads = new();   // token -> object URL
    private readonly object _lock = new();
    private int _nextTicketId = 1000;
    private int _nextToken;

    public string Root { get; }
    public string BaseUrl => Root + "api";
    /// <summary>Object URL -> path of the received file.</summary>
    public Dictionary<string, string> Uploads { get; } = new();
    public Dictionary<int, Ticket> Tickets { get; } = new();
    /// <summary>The next this-many ticket create/update calls answer 503, as a broker outage would.</summary>
    public int FailTicketRequests { get; set; }

    public SupportBrokerStub(string storeDir)
    {
        _storeDir = storeDir;
        Directory.CreateDirectory(storeDir);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Root = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Root);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>An existing ticket as the help desk holds it (email may be empty).</summary>
    public int AddTicket(string email, string subject)
    {
        lock (_lock)
        {
            var t = new Ticket { Id = _nextTicketId++, Email = email, Subject = subject };
            Tickets[t.Id] = t;
            return t.Id;
        }
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { await HandleAsync(ctx); }
            catch (Exception ex) { Reply(ctx, 500, new JsonObject { ["error"] = ex.Message }); }
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string path = req.Url!.AbsolutePath;
        if (req.HttpMethod == "PUT" && path.StartsWith("/upload/"))
        {
            string token = path["/upload/".Length..];
            string? objectUrl;
            lock (_lock) _pendingUploads.Remove(token, out objectUrl);
            if (objectUrl is null) { Reply(ctx, 403, new JsonObject { ["error"] = "unknown upload URL" }); return; }
            string file = Path.Combine(_storeDir, token + "_" + Path.GetFileName(objectUrl));
            await using (var fs = File.Create(file)) await req.InputStream.CopyToAsync(fs);
            lock (_lock) Uploads[objectUrl] = file;
            Reply(ctx, 200, null);
            return;
        }
        if (req.HttpMethod != "POST" || !path.StartsWith("/api/support/")) { Reply(ctx, 404, null); return; }
        if (string.IsNullOrEmpty(req.Headers["X-Rensara-App-Key"])) { Reply(ctx, 401, new JsonObject { ["error"] = "missing app key" }); return; }
        var body = JsonNode.Parse(await new StreamReader(req.InputStream).ReadToEndAsync())!.AsObject();

        switch (path["/api/support/".Length..])
        {
            case "upload/init":
            {
                string name = Path.GetFileName((string?)body["filename"] ?? "");
                if (name.Length == 0) { Reply(ctx, 400, new JsonObject { ["error"] = "filename required" }); return; }
                string token, objectUrl;
                lock (_lock) { token = (++_nextToken).ToString(); objectUrl = $"support-bundles/{token}/{name}"; _pendingUploads[token] = objectUrl; }
                Reply(ctx, 200, new JsonObject { ["uploadURL"] = Root + "upload/" + token, ["objectURL"] = objectUrl });
                return;
            }
            case "ticket/verify":
            {
                Ticket? t = FindTicket((string?)body["ticketID"]);
                if (t is null) { Reply(ctx, 404, new JsonObject { ["error"] = "ticket not found" }); return; }
                string? reason = t.Email.Length == 0 ? "no_requester_email"
                    : !string.Equals(t.Email, (string?)body["email"], StringComparison.OrdinalIgnoreCase) ? "email_mismatch" : null;
                Reply(ctx, 200, new JsonObject { ["verified"] = reason is null, ["ticketSubject"] = reason is null ? t.Subject : null, ["reason"] = reason });
                return;
            }
            case "ticket":
            {
                lock (_lock)
                {
                    if (FailTicketRequests > 0) { FailTicketRequests--; Reply(ctx, 503, new JsonObject { ["error"] = "help desk unavailable" }); return; }
                }
                string attachment = (string?)body["attachmentURL"] ?? "";
                bool uploaded;
                lock (_lock) uploaded = Uploads.ContainsKey(attachment);
                if (!uploaded) { Reply(ctx, 400, new JsonObject { ["error"] = "attachment was not uploaded" }); return; }
                string email = (string?)body["email"] ?? "";
                Ticket? t;
                if ((string?)body["mode"] == "new")
                    t = Tickets[AddTicket(email, (string?)body["subject"] ?? "")];
                else
                {
                    t = FindTicket((string?)body["ticketID"]);
                    if (t is null) { Reply(ctx, 404, new JsonObject { ["error"] = "ticket not found" }); return; }
                    if (!string.Equals(t.Email, email, StringComparison.OrdinalIgnoreCase)) { Reply(ctx, 403, new JsonObject { ["error"] = "not the requester" }); return; }
                }
                lock (_lock)
                    t.Notes.Add(new Note((string?)body["description"] ?? "", attachment, (string?)body["bundleSHA256"], (bool?)body["isPublic"] ?? false));
                Reply(ctx, 200, new JsonObject { ["ticketID"] = t.Id.ToString(), ["ticketURL"] = $"{Root}tickets/{t.Id}" });
                return;
            }
        }
        Reply(ctx, 404, null);
    }

    private Ticket? FindTicket(string? id)
    {
        lock (_lock) return int.TryParse(id, out int n) && Tickets.TryGetValue(n, out var t) ? t : null;
    }

    private static void Reply(HttpListenerContext ctx, int status, JsonObject? json)
    {
        ctx.Response.StatusCode = status;
        if (json is not null)
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(json);
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes);
        }
        ctx.Response.Close();
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
