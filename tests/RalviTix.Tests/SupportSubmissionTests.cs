/*
 * Runs complete submissions through SupportSubmissionService against an in-process broker. The
 * broker's address reaches the service through the RALVITIX_SUPPORT_BROKER_URL environment
 * variable, which the constructor sets and Dispose clears. Each test builds a small log tree with
 * Logs, submits, then inspects the tickets, notes and uploads the broker has recorded. A new
 * ticket gets the bundle upload and a note that links it with its SHA-256. A failed ownership
 * check uploads nothing, and a failed ticket step can be retried without uploading again.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using RalviTix.Services;
using RalviTix.Stubs.SupportBroker;
using Xunit;

namespace RalviTix.Tests;

/// <summary>Support submissions through SupportSubmissionService against the broker stand-in.</summary>
[Collection("SupportBroker")]
public sealed class SupportSubmissionTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, holding both the broker's files and the log tree.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("rtx-support-").FullName;
    private readonly SupportBrokerStub _broker;

    public SupportSubmissionTests()
    {
        _broker = new SupportBrokerStub(Path.Combine(_dir, "broker"));
        // The variable is process-wide, and this value stays in force until Dispose.
        Environment.SetEnvironmentVariable("RALVITIX_SUPPORT_BROKER_URL", _broker.BaseUrl);
    }

    public void Dispose()
    {
        // The variable is cleared before the broker is disposed, so no later test in the process
        // finds this broker's address.
        Environment.SetEnvironmentVariable("RALVITIX_SUPPORT_BROKER_URL", null);
        _broker.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// Returns a log root holding one RunTest run and a session log. The run file contains the line
    /// a passing test prints.
    /// </summary>
    private string Logs(out string sessionLog)
    {
        string logs = Path.Combine(_dir, "Logs");
        Directory.CreateDirectory(Path.Combine(logs, "RunTest", "RunTest_SN1_run"));
        File.WriteAllText(Path.Combine(logs, "RunTest", "RunTest_SN1_run", "itdt.txt"), "Result:PASSED");
        sessionLog = Path.Combine(logs, "RalviTix_session.log");
        File.WriteAllText(sessionLog, "session");
        return logs;
    }

    /// <summary>
    /// The email is padded with spaces. The ticket created from this request must carry it trimmed.
    /// </summary>
    private static SupportSubmissionRequest NewTicket() => new()
    {
        Destination = SupportTicketDestination.NewTicket,
        RequesterEmail = " user@example.com ",
        Subject = "Drive fails test",
        DescriptionText = "Run test fails",
        AttachmentSelection = new SupportAttachmentSelection { IncludeSessionLog = true, IncludeRunTest = true },
    };

    [Fact]
    public async Task NewTicketUploadsTheSelectedBundleAndCreatesTheTicket()
    {
        string logs = Logs(out string session);
        var service = new SupportSubmissionService();

        var result = await service.SubmitAsync(NewTicket(), logs, session);

        // The submission must have made exactly one ticket on the broker.
        var ticket = Assert.Single(_broker.Tickets.Values);
        Assert.Equal(ticket.Id, result.TicketId);
        Assert.Equal(("user@example.com", "Drive fails test"), (ticket.Email, ticket.Subject));
        var note = Assert.Single(ticket.Notes);
        Assert.Equal(result.UploadedFileUrl, note.AttachmentUrl);
        // Uploads map attachment URLs to the stored files, so the note's link leads to the bytes
        // that were sent.
        string uploaded = _broker.Uploads[note.AttachmentUrl];
        // ToHexString gives upper-case hex, and it is lowered to match the result and the note.
        string sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(uploaded))).ToLowerInvariant();
        Assert.Equal(sha, result.BundleSha256);
        Assert.Equal(sha, note.BundleSha256);
        using var zip = ZipFile.OpenRead(uploaded);
        // The session log is placed under SessionLog/, while run folders keep their path relative
        // to the log root.
        Assert.Contains(zip.Entries, e => e.FullName == "SessionLog/RalviTix_session.log");
        Assert.Contains(zip.Entries, e => e.FullName == "RunTest/RunTest_SN1_run/itdt.txt");
        Assert.False(service.IsSubmitting);
    }

    /// <summary>
    /// A mismatched owner email and a ticket with no owner email are both refused as an ownership
    /// failure, with different messages.
    /// </summary>
    [Theory]
    [InlineData("owner@example.com", "other@example.com", "does not match")]
    [InlineData("", "other@example.com", "no requester email")]
    public async Task ExistingTicketWhoseOwnerCheckFailsUploadsNothing(string ownerEmail, string email, string message)
    {
        int id = _broker.AddTicket(ownerEmail, "Earlier case");
        string logs = Logs(out string session);
        var request = NewTicket();
        request.Destination = SupportTicketDestination.ExistingTicket;
        request.ExistingTicketId = id.ToString();
        request.RequesterEmail = email;

        var ex = await Assert.ThrowsAsync<SupportSubmissionException>(
            () => new SupportSubmissionService().SubmitAsync(request, logs, session));

        Assert.Equal(SupportErrorKind.OwnershipVerificationFailed, ex.Kind);
        Assert.Contains(message, ex.Message);
        // The owner check runs before the upload, so neither an upload nor a note may appear.
        Assert.Empty(_broker.Uploads);
        Assert.Empty(_broker.Tickets[id].Notes);
    }

    [Fact]
    public async Task FailedTicketStepIsRetriedWithoutUploadingAgain()
    {
        int id = _broker.AddTicket("owner@example.com", "Earlier case");
        string logs = Logs(out string session);
        var request = NewTicket();
        request.Destination = SupportTicketDestination.ExistingTicket;
        request.ExistingTicketId = id.ToString();
        // The address differs from the owner's only in case, and the check still passes.
        request.RequesterEmail = "Owner@example.com";
        // The broker fails the next ticket request once and then answers normally.
        _broker.FailTicketRequests = 1;
        var service = new SupportSubmissionService();

        var ex = await Assert.ThrowsAsync<SupportSubmissionException>(() => service.SubmitAsync(request, logs, session));
        Assert.Equal(SupportErrorKind.BrokerError, ex.Kind);
        Assert.True(service.CanRetryTicketCreation);
        // No result is kept while the ticket step is still pending.
        Assert.Null(service.LastResult);

        var result = await service.RetryTicketCreationAsync();

        Assert.Equal(id, result.TicketId);
        // Only one upload exists after the retry, so the retry reuses the bundle URL from the
        // first attempt.
        Assert.Single(_broker.Uploads);
        Assert.Equal(result.UploadedFileUrl, Assert.Single(_broker.Tickets[id].Notes).AttachmentUrl);
        Assert.False(service.CanRetryTicketCreation);
        // Nothing is pending once the ticket step has succeeded.
        await Assert.ThrowsAsync<SupportSubmissionException>(() => service.RetryTicketCreationAsync());
    }
}

/// <summary>
/// The collection name used by the class's Collection attribute; it declares no shared fixture.
/// </summary>
[CollectionDefinition("SupportBroker")]
public sealed class SupportBrokerCollection { }
