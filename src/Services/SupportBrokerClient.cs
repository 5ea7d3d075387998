/*
 * Submits support bundles to a broker service over HTTP in a fixed order: InitUploadAsync gets an
 * upload URL and an object URL, UploadBundleAsync streams the zip with a PUT to the upload URL,
 * and CreateOrUpdateTicketAsync posts the ticket with the object URL as its attachment.
 * VerifyTicketOwnershipAsync is a separate broker call that checks an email against an existing
 * ticket. Broker calls share one static HttpClient and carry the app-key header. Every failure the
 * code detects is raised as SupportSubmissionException, with an error kind the caller can branch
 * on.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalviTix.Services;

/// <summary>Response from POST /api/support/upload/init</summary>
public sealed class BrokerUploadInitResponse
{
    /// <summary>
    /// The empty-string defaults make a missing field read as "", which InitUploadAsync rejects for
    /// either URL.
    /// </summary>
    [JsonPropertyName("uploadURL")]
    public string UploadUrl { get; set; } = "";

    [JsonPropertyName("objectURL")]
    public string ObjectUrl { get; set; } = "";
}

/// <summary>Response from POST /api/support/ticket</summary>
public sealed class BrokerTicketResponse
{
    /// <summary>
    /// TicketUrl keeps its "" default when absent; only TicketId is checked by
    /// CreateOrUpdateTicketAsync.
    /// </summary>
    [JsonPropertyName("ticketID")]
    public string TicketId { get; set; } = "";

    [JsonPropertyName("ticketURL")]
    public string TicketUrl { get; set; } = "";
}

/// <summary>Response from POST /api/support/ticket/verify</summary>
public sealed class BrokerVerifyResponse
{
    /// <summary>
    /// An absent "verified" field deserializes as false, and VerifyTicketOwnershipAsync does not
    /// inspect it, so callers must read Verified and Reason themselves.
    /// </summary>
    [JsonPropertyName("verified")]
    public bool Verified { get; set; }

    [JsonPropertyName("ticketSubject")]
    public string TicketSubject { get; set; }

    [JsonPropertyName("reason")]
    public string Reason { get; set; }
}

/// <summary>
/// Client for the ATOM Support broker API.
/// Handles the 3-step support workflow:
///   1. InitUpload  → get presigned PUT URL
///   2. Upload zip  → PUT zip bytes to the presigned URL
///   3. CreateTicket → submit ticket, get ticket ID + URL
/// </summary>
public static class SupportBrokerClient
{
    /// <summary>
    /// Broker base address; the environment variable RALVITIX_SUPPORT_BROKER_URL points it
    /// elsewhere (a stand-in broker on this machine), otherwise the real broker.
    /// </summary>
    private static string BrokerBaseUrl =>
        Environment.GetEnvironmentVariable("RALVITIX_SUPPORT_BROKER_URL") is { Length: > 0 } url
            ? url.TrimEnd('/')
            : "https://api.support-broker.example/api";

    /// <summary>
    /// Sent as the app-key header on each broker request, but not on the bundle PUT.
    /// </summary>
    private const string AppKey = "<APP_KEY>";
    
    /// <summary>
    /// Shared by all broker calls; the 120-second timeout covers each whole request, and a timeout
    /// surfaces from SendAsync as a cancellation exception rather than SupportSubmissionException.
    /// </summary>
    private static readonly HttpClient _apiClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(120)
    };

    // ──────────────────────── Step 1: Init Upload ──────────────────────────

    public static async Task<BrokerUploadInitResponse> InitUploadAsync(
        string filename,
        CancellationToken cancellationToken)
    {
        var url = $"{BrokerBaseUrl}/support/upload/init";

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("X-Rensara-App-Key", AppKey);
        req.Content = JsonContent.Create(new { filename = filename });

        using var response = await _apiClient.SendAsync(req, cancellationToken);
        // Status is checked before parsing, so an error body is never deserialized as an init
        // response.
        await EnsureBrokerSuccessAsync(response, "upload/init", cancellationToken);

        var result = await response.Content.ReadFromJsonAsync<BrokerUploadInitResponse>(cancellationToken);
        // Both URLs are required: UploadUrl feeds UploadBundleAsync and ObjectUrl becomes the
        // ticket's attachmentURL.
        if (result == null || string.IsNullOrEmpty(result.UploadUrl) || string.IsNullOrEmpty(result.ObjectUrl))
            throw new SupportSubmissionException("Broker returned an empty upload/init response.", SupportErrorKind.General, null);

        return result;
    }

    // ──────────────────────── Step 2: Upload Bundle ────────────────────────

    /// <summary>
    /// Uploads the zip bundle via the pre-signed PUT URL.
    /// Streams the file directly to avoid loading it entirely into memory.
    /// </summary>
    public static async Task UploadBundleAsync(
        string filePath,
        string putUrl,
        CancellationToken cancellationToken)
    {
        // The FileInfo serves both the existence check and the Content-Length set below.
        var fileInfo = new FileInfo(filePath);
        if (!fileInfo.Exists)
            throw new SupportSubmissionException($"Bundle file not found: {filePath}", SupportErrorKind.General, null);

        // Use a dedicated HttpClient with a long timeout for large file uploads
        using var uploadClient = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

        // FileShare.Read lets other readers keep the bundle open during the upload; the 1 MB
        // buffer and async I/O keep reads off the calling thread.
        await using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                                              bufferSize: 1024 * 1024, useAsync: true);
        using var content = new StreamContent(fileStream);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        // An explicit length makes HttpClient send a fixed-size body instead of chunked transfer
        // encoding.
        content.Headers.ContentLength = fileInfo.Length;

        // The PUT goes to the URL the broker returned, so no app-key header is added.
        using var req = new HttpRequestMessage(HttpMethod.Put, putUrl);
        req.Content = content;

        // ResponseHeadersRead returns once headers arrive; the body is only read when the status
        // is a failure.
        using var response = await uploadClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        // Upload failures use UploadFailed rather than BrokerError, so callers can tell storage
        // errors from broker errors.
        if (!response.IsSuccessStatusCode)
        {
            var body = await SafeReadBodyAsync(response, cancellationToken);
            throw new SupportSubmissionException(
                $"Upload failed: HTTP {(int)response.StatusCode} – {body}",
                SupportErrorKind.UploadFailed, null);
        }
    }

    // ──────────────────── Verify ticket ownership ──────────────────────────

    /// <summary>
    /// Verifies that <paramref name="email"/> is the original requester of
    /// ticket <paramref name="ticketId"/>. Must be called before submitting
    /// an "existing" ticket so the broker can enforce ownership.
    /// </summary>
    public static async Task<BrokerVerifyResponse> VerifyTicketOwnershipAsync(
        string ticketId,
        string email,
        CancellationToken cancellationToken)
    {
        var url = $"{BrokerBaseUrl}/support/ticket/verify";

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("X-Rensara-App-Key", AppKey);
        // The wire names ticketID and email come from the anonymous type's property names.
        req.Content = JsonContent.Create(new { ticketID = ticketId, email = email });

        using var response = await _apiClient.SendAsync(req, cancellationToken);

        // 404 = ticket not found: give a clear friendly message
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new SupportSubmissionException(
                $"Ticket #{ticketId} was not found. Check the ticket ID and try again.",
                SupportErrorKind.BrokerError, null);

        await EnsureBrokerSuccessAsync(response, "ticket/verify", cancellationToken);

        var result = await response.Content.ReadFromJsonAsync<BrokerVerifyResponse>(cancellationToken);
        // A 2xx answer with verified false returns normally; only an empty body throws here.
        if (result == null)
            throw new SupportSubmissionException("Broker returned an empty ticket/verify response.", SupportErrorKind.BrokerError, null);

        return result;
    }

    // ──────────────────────── Submit Ticket ────────────────────────────────

    public static async Task<BrokerTicketResponse> CreateOrUpdateTicketAsync(
        SupportSubmissionRequest request,
        string objectUrl,
        string bundleSha256,
        CancellationToken cancellationToken)
    {
        var url = $"{BrokerBaseUrl}/support/ticket";

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("X-Rensara-App-Key", AppKey);
        var payload = new Dictionary<string, object?>
        {
            ["mode"]         = request.Destination == SupportTicketDestination.NewTicket ? "new" : "existing",
            ["ticketID"]     = request.ExistingTicketId,
            ["email"]        = request.RequesterEmail,
            ["subject"]      = request.Subject,
            ["description"]  = request.DescriptionText,
            ["attachmentURL"] = objectUrl,
            ["isPublic"]     = request.IncludePublicNote
        };
        // The hash key is left out entirely when the hash is null or empty, rather than sent as
        // null.
        if (!string.IsNullOrEmpty(bundleSha256))
            payload["bundleSHA256"] = bundleSha256;
        req.Content = JsonContent.Create(payload);

        using var response = await _apiClient.SendAsync(req, cancellationToken);
        await EnsureBrokerSuccessAsync(response, "support/ticket", cancellationToken);

        var result = await response.Content.ReadFromJsonAsync<BrokerTicketResponse>(cancellationToken);
        // Only TicketId is required; a missing TicketUrl passes through as "".
        if (result == null || string.IsNullOrEmpty(result.TicketId))
            throw new SupportSubmissionException("Broker returned an empty support/ticket response.", SupportErrorKind.General, null);

        return result;
    }

    // ──────────────────────────── Helpers ──────────────────────────────────

    private static async Task EnsureBrokerSuccessAsync(
        HttpResponseMessage response,
        string context,
        CancellationToken cancellationToken)
    {
        // Any 2xx status counts as success.
        if (response.IsSuccessStatusCode) return;

        var body = await SafeReadBodyAsync(response, cancellationToken);
        // For example, a 500 on init produces "upload/init: HTTP 500 – " followed by the response
        // body.
        throw new SupportSubmissionException(
            $"{context}: HTTP {(int)response.StatusCode} – {body}",
            SupportErrorKind.BrokerError, null);
    }

    private static async Task<string> SafeReadBodyAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The bare catch ensures a failed body read never replaces the status error. It also
        // swallows cancellation during the read, so the caller still throws its
        // SupportSubmissionException.
        try { return await response.Content.ReadAsStringAsync(cancellationToken); }
        catch { return $"HTTP {(int)response.StatusCode}"; }
    }
}
