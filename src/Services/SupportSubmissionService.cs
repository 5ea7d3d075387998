using RalviTix.Models;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace RalviTix.Services
{
    /// <summary>
    /// User-selected artefacts to include in the support bundle.
    /// Each flag maps to the bundle file name it gates; select-all keeps today's
    /// behaviour of a full bundle.
    /// </summary>
    public sealed class SupportAttachmentSelection
    {
        /// <summary>Captured GCD log for Retrieve Drive Data.</summary>
        public bool IncludeRetrieveLog { get; set; }

        /// <summary>Captured GCD log for Host Validation.</summary>
        public bool IncludeHostValidation { get; set; }

        /// <summary>Captured GCD log for Run Test.</summary>
        public bool IncludeRunTest { get; set; }

        /// <summary>Captured GCD log for Full Write.</summary>
        public bool IncludeFullWrite { get; set; }

        /// <summary>Captured sy-cli log for Firmware Upgrade.</summary>
        public bool IncludeFirmwareUpgrade { get; set; }

        /// <summary>Current ATOM session log (always include-able).</summary>
        public bool IncludeSessionLog { get; set; } = true;

        /// <summary>ATOM session var-dir crash reports (recursive copy of the var dir).</summary>
        public bool IncludeCrashReports { get; set; }

        /// <summary>Build the ATTO folder-of-folders bundle (run from Tools).</summary>
        public bool IncludeATTODiagnostics { get; set; }

        /// <summary>
        /// True when at least one artefact flag is set. Submission validation rejects a request
        /// where this is false, so a new flag must be added here too or selecting only that flag
        /// will be refused.
        /// </summary>
        public bool AnySelected =>
            IncludeSessionLog
                || IncludeRetrieveLog
                || IncludeHostValidation
                || IncludeRunTest
                || IncludeFullWrite
                || IncludeFirmwareUpgrade
                || IncludeCrashReports
                || IncludeATTODiagnostics;
    }

    /// <summary>
    /// Request model for one support submission attempt.
    /// </summary>
    public sealed class SupportSubmissionRequest
    {
        /// <summary>Destination selected by the user.</summary>
        public SupportTicketDestination Destination { get; set; }

        /// <summary>Existing ticket ID; required when Destination == ExistingTicket.</summary>
        public string ExistingTicketId { get; set; } = "";

        /// <summary>Requester email for new-ticket creation and ownership verification.</summary>
        public string RequesterEmail { get; set; } = "";

        /// <summary>Subject line for new tickets. Not required for ExistingTicket.</summary>
        public string Subject { get; set; } = "";

        /// <summary>
        /// Short note to attach to the comment/ticket body. Required for every submission.
        /// </summary>
        public string DescriptionText { get; set; } = "";

        /// <summary>
        /// Whether DescriptionText is posted as a public note. Defaults to true.
        /// </summary>
        public bool IncludePublicNote { get; set; } = true;

        /// <summary>
        /// Which supportability artefacts to attach to the bundle: the ATOM session log,
        /// the captured GCD/sy-cli logs, session var-dir copy, and ATTO diagnostics payload.
        /// </summary>
        public SupportAttachmentSelection AttachmentSelection { get; set; } = new SupportAttachmentSelection();
    }

    /// <summary>
    /// Result of one successful support submission.
    /// </summary>
    public sealed class SupportSubmissionResult
    {
        /// <summary>Freshdesk ticket ID created or updated.</summary>
        public int TicketId { get; init; }

        /// <summary>Relative object key returned by the broker for the uploaded bundle.</summary>
        public string UploadedFileUrl { get; init; } = "";

        /// <summary>Local path of the assembled ZIP bundle.</summary>
        public string LocalBundlePath { get; init; } = "";

        /// <summary>SHA-256 of the uploaded bundle.</summary>
        public string BundleSha256 { get; init; } = "";
    }
    
    /// <summary>
    /// Typed exception for recoverable support submission failures.
    /// </summary>
    public sealed class SupportSubmissionException : Exception
    {
        /// <summary>
        /// Category of the failure, so the UI can map it to a specific message or field. Defaults
        /// to General when the thrower does not pick one.
        /// </summary>
        public SupportErrorKind Kind { get; }

        /// <summary>
        /// Message is user-facing text; the inner exception, when given, keeps the underlying cause
        /// for logging.
        /// </summary>
        public SupportSubmissionException(
            string message,
            SupportErrorKind kind = SupportErrorKind.General,
            Exception? inner = null)
            : base(message, inner)
        {
            Kind = kind;
        }
    }
    
    /// <summary>
    /// Orchestrates the full support submission pipeline:
    /// validation → ownership check → bundle build → upload → ticket create/update.
    /// Upload and ticket creation are separated so that transient ticket-step failures
    /// can be retried without re-uploading a large bundle.
    /// </summary>
    public sealed class SupportSubmissionService : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private readonly LogManagerFacade _log;
        /// <summary>
        /// Source for the token of the active submission or retry. Each new run cancels the
        /// previous source before replacing it, so at most one run proceeds on a live token.
        /// </summary>
        private CancellationTokenSource? _currentCts;

        public SupportSubmissionService()
        {
            _log = new LogManagerFacade();
        }

        private bool _isSubmitting;
        /// <summary>
        /// Bindable flag that is true while a submission or ticket retry is in flight. Cancel does
        /// nothing unless this is true.
        /// </summary>
        public bool IsSubmitting
        {
            get => _isSubmitting;
            private set
            {
                // Equality guard so bound views are only notified on a real change.
                if (_isSubmitting == value) return;
                _isSubmitting = value;
                Notify(nameof(IsSubmitting));
            }
        }

        private bool _isCancelling;
        public bool IsCancelling
        {
            get => _isCancelling;
            private set
            {
                if (_isCancelling == value) return;
                _isCancelling = value;
                Notify(nameof(IsCancelling));
            }
        }

        private string _statusMessage = "";
        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                if (_statusMessage == value) return;
                _statusMessage = value;
                Notify(nameof(StatusMessage));
            }
        }

        private SupportSubmissionResult? _lastResult;
        /// <summary>
        /// Result of the last successful run. It is cleared at the start of every full submission
        /// and is notified on every set, even when the value is unchanged.
        /// </summary>
        public SupportSubmissionResult? LastResult
        {
            get => _lastResult;
            private set
            {
                _lastResult = value;
                Notify(nameof(LastResult));
            }
        }
        
        /// <summary>True when ticket creation failed but the bundle was already uploaded; enables retry without re-upload.</summary>
        private bool _canRetryTicketCreation;
        /// <summary>
        /// Bindable flag for the retry action. It is set only after an upload succeeded and the
        /// ticket step then threw, and cleared on ticket success or on a fresh submission.
        /// </summary>
        public bool CanRetryTicketCreation
        {
            get => _canRetryTicketCreation;
            private set
            {
                if (_canRetryTicketCreation == value) return;
                _canRetryTicketCreation = value;
                Notify(nameof(CanRetryTicketCreation));
            }
        }
        
        /// <summary>
        /// The name is filled in by the compiler from the caller, but each setter passes nameof
        /// explicitly, so the notified name stays right if the call is moved.
        /// </summary>
        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // ── Public API ──────────────────────────────────────────────────────────────

        /// <summary>
        /// Main submission orchestration.
        /// 1. Validates the request and trims inputs.
        /// 2. Verifies ownership of an existing ticket, if applicable.
        /// 3. Builds the ZIP bundle.
        /// 4. Hashes the bundle.
        /// 5. Uploads the bundle to RensaraNEBULA.
        /// 6. Creates (new ticket) or updates (existing ticket) Freshdesk.
        /// </summary>
        public async Task<SupportSubmissionResult> SubmitAsync(
            SupportSubmissionRequest request,
            string? logsBaseDir,
            string? currentSessionLogPath)
        {
            // Cancels any earlier run before starting this one, so two submissions never race on
            // shared status and pending state.
            _currentCts?.Cancel();
            _currentCts?.Dispose();
            _currentCts = new CancellationTokenSource();
            var token = _currentCts.Token;

            try
            {
                return await RunSubmissionAsync(request, logsBaseDir, currentSessionLogPath, token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from any step is surfaced as the typed exception with kind
                // Cancelled, so callers handle one exception type. Other exceptions pass through
                // unchanged.
                throw new SupportSubmissionException(
                    "Support submission was cancelled.",
                    SupportErrorKind.Cancelled);
            }
        }
        
        /// <summary>
        /// Retries only the Freshdesk ticket-creation/update step using the already-uploaded bundle.
        /// Use this when upload succeeded but ticket creation failed due to a transient error.
        /// </summary>
        public async Task<SupportSubmissionResult> RetryTicketCreationAsync()
        {
            // Pending state exists only between a successful upload and a successful ticket step.
            // Without it there is no uploaded bundle to reference.
            if (_pendingTicket is null)
            {
                throw new SupportSubmissionException(
                    "No pending submission to retry.",
                    SupportErrorKind.BrokerError);
            }

            _currentCts?.Cancel();
            _currentCts?.Dispose();
            _currentCts = new CancellationTokenSource();
            var token = _currentCts.Token;
            
            // The retry path sets the busy flags itself because it bypasses RunSubmissionAsync,
            // which owns them for a full submission.
            IsSubmitting = true;
            IsCancelling = false;

            try
            {
                return await FinaliseTicketAsync(token);
            }
            catch (OperationCanceledException)
            {
                throw new SupportSubmissionException(
                    "Ticket creation retry was cancelled.",
                    SupportErrorKind.Cancelled);
            }
            finally
            {
                IsSubmitting = false;
                IsCancelling = false;
            }
        }

        /// <summary>
        /// Cancels the active submission, if any.
        /// </summary>
        public void Cancel()
        {
            // Ignored when nothing is running, so a stray call never shows "Cancelling…" on an
            // idle form.
            if (_currentCts is null || !IsSubmitting)
                return;
            IsCancelling = true;
            StatusMessage = "Cancelling…";
            // The source may already be disposed or cancelled by a newer run; a failure here must
            // not escape into the UI handler.
            try { _currentCts.Cancel(); } catch { /* swallow */ }
        }
        
        // ── Private orchestration ───────────────────────────────────────────────────

        /// <summary>
        /// Full submission pipeline: validate → ownership → build → hash → upload → ticket.
        /// Stores pending state if ticket creation fails so it can be retried.
        /// </summary>
        private async Task<SupportSubmissionResult> RunSubmissionAsync(
            SupportSubmissionRequest request,
            string? logsBaseDir,
            string? currentSessionLogPath,
            CancellationToken token)
        {
            // Validation runs before any state is touched, so an invalid request leaves the
            // previous result, retry flag and pending state intact.
            ValidateAndTrim(request);

            IsSubmitting = true;
            IsCancelling = false;
            StatusMessage = "Preparing support bundle…";
            LastResult = null;
            CanRetryTicketCreation = false;
            // A new full submission discards any earlier un-finalised upload; from here on, retry
            // can only refer to this run's bundle.
            _pendingTicket = null;

            try
            {
                _log.Append("[SUPPORT] Starting support submission workflow");

                // 1. Verify ownership for existing tickets
                if (request.Destination == SupportTicketDestination.ExistingTicket)
                {
                    token.ThrowIfCancellationRequested();
                    StatusMessage = "Verifying ticket ownership…";
                    BrokerVerifyResponse verifyResult;
                    try
                    {
                        // Ownership is checked before building or uploading, so a wrong ticket or
                        // email costs no bundle work or upload traffic.
                        verifyResult = await SupportBrokerClient.VerifyTicketOwnershipAsync(
                            request.ExistingTicketId, request.RequesterEmail, token);
                    }
                    catch (SupportSubmissionException) { throw; }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // Typed exceptions from the broker client and cancellation are rethrown as
                        // they are above.
                        // Any other failure, such as network or parse errors, is wrapped as
                        // BrokerError and keeps the original as the inner exception.
                        throw new SupportSubmissionException(
                            $"Ownership check failed: {ex.Message}",
                            SupportErrorKind.BrokerError, ex);
                    }

                    if (!verifyResult.Verified)
                    {
                        // Maps the broker's reason codes to guidance. Unrecognised or null reasons
                        // fall through to the generic message.
                        var message = verifyResult.Reason switch
                        {
                            "email_mismatch" =>
                                $"The email address you entered does not match the requester on ticket #{request.ExistingTicketId}. Check the email address used when the ticket was created.",
                            "no_requester_email" =>
                                $"Ticket #{request.ExistingTicketId} has no requester email on record. Contact support@vendor.example to add a note to this ticket.",
                            _ =>
                                $"Could not verify ownership of ticket #{request.ExistingTicketId}."
                        };
                        throw new SupportSubmissionException(message, SupportErrorKind.OwnershipVerificationFailed);
                    }
                }

                // 2. Build local bundle
                token.ThrowIfCancellationRequested();
                // The builder reports progress through the callback, which writes directly to
                // StatusMessage.
                var bundlePath = await SupportBundleBuilder.BuildBundleAsync(
                    request, logsBaseDir, currentSessionLogPath,
                    msg => StatusMessage = msg, token);

                // 3. Hash
                token.ThrowIfCancellationRequested();
                StatusMessage = "Hashing bundle…";
                // The hash is taken from the local file before upload and later sent with the
                // ticket, so the receiving side can check the uploaded bundle against it.
                var sha = await ComputeSha256StreamingAsync(bundlePath, token);

                // 4. Obtain upload target
                token.ThrowIfCancellationRequested();
                StatusMessage = "Requesting upload target…";
                // Only the file name is sent. The broker returns both the URL to upload to and the
                // object key that is later recorded on the ticket.
                var uploadInit = await SupportBrokerClient.InitUploadAsync(
                    Path.GetFileName(bundlePath), token);

                // 5. Upload
                token.ThrowIfCancellationRequested();
                StatusMessage = "Uploading bundle to RensaraNEBULA…";
                await SupportBrokerClient.UploadBundleAsync(bundlePath, uploadInit.UploadUrl, token);

                // 6. Store pending state (upload succeeded)
                _pendingTicket = new PendingTicketState
                {
                    Request = request,
                    BundlePath = bundlePath,
                    BundleSha256 = sha,
                    ObjectUrl = uploadInit.ObjectUrl
                };

                // Pending state is stored before this check, so a cancel here still leaves the
                // uploaded bundle available to RetryTicketCreationAsync.
                token.ThrowIfCancellationRequested();
                return await FinaliseTicketAsync(token);
            }
            finally
            {
                // Busy flags are reset on every exit path, including validation-free failures and
                // cancellation, so the UI is never left stuck in a busy state.
                IsSubmitting = false;
                IsCancelling = false;
            }
        }
        
        /// <summary>
        /// Creates or updates the Freshdesk ticket using stored pending state.
        /// On success clears pending state and sets LastResult.
        /// On failure leaves CanRetryTicketCreation = true so the user can retry without re-upload.
        /// </summary>
        private async Task<SupportSubmissionResult> FinaliseTicketAsync(CancellationToken token)
        {
            // Shared by the first attempt and retries. It reads everything it needs from pending
            // state, so a retry does not depend on the original request being re-entered.
            var pending = _pendingTicket ?? throw new SupportSubmissionException(
                "No pending submission to retry.", SupportErrorKind.BrokerError);

            StatusMessage = pending.Request.Destination == SupportTicketDestination.NewTicket
                ? "Creating support ticket…"
                : "Updating support ticket…";

            try
            {
                var ticketResult = await SupportBrokerClient.CreateOrUpdateTicketAsync(
                    pending.Request,
                    pending.ObjectUrl,
                    pending.BundleSha256,
                    token);

                // The broker returns the ID as a string. Zero, negative or non-numeric values
                // count as a failure and leave retry enabled, because the catch below sets it.
                if (!int.TryParse(ticketResult.TicketId, out var ticketId) || ticketId <= 0)
                    throw new SupportSubmissionException(
                        $"Broker returned an invalid ticket ID: '{ticketResult.TicketId}'",
                        SupportErrorKind.BrokerError);

                var result = new SupportSubmissionResult
                {
                    TicketId = ticketId,
                    UploadedFileUrl = pending.ObjectUrl,
                    LocalBundlePath = pending.BundlePath,
                    BundleSha256 = pending.BundleSha256
                };

                LastResult = result;
                CanRetryTicketCreation = false;
                // Pending state is cleared only after a valid ticket ID, so a later retry cannot
                // post the same bundle to a second ticket.
                _pendingTicket = null;

                StatusMessage = $"Support submission complete. Ticket #{ticketId} created/updated.";
                _log.Append($"[SUPPORT] Support submission complete for ticket #{ticketId}");

                return result;
            }
            catch (OperationCanceledException)
            {
                // A cancelled ticket step still leaves the bundle uploaded, so retry stays
                // available.
                CanRetryTicketCreation = true;
                throw;
            }
            catch (Exception)
            {
                CanRetryTicketCreation = true;
                throw;
            }
        }
        
        // ── Validation ──────────────────────────────────────────────────────────────

        /// <summary>Validates and trims the request in-place. Throws typed exceptions for UI mapping.</summary>
        private static void ValidateAndTrim(SupportSubmissionRequest request)
        {
            // Checked first, so an empty selection is reported even when the text fields are also
            // blank.
            if (!request.AttachmentSelection.AnySelected)
                throw new SupportSubmissionException(
                    "Select at least one artefact to include in the support bundle.",
                    SupportErrorKind.NoArtifactsSelected);

            // Nulls become empty strings and surrounding whitespace is removed in place, so later
            // steps and the broker see the trimmed values.
            request.ExistingTicketId = (request.ExistingTicketId ?? "").Trim();
            request.RequesterEmail = (request.RequesterEmail ?? "").Trim();
            request.Subject = (request.Subject ?? "").Trim();
            request.DescriptionText = (request.DescriptionText ?? "").Trim();

            if (string.IsNullOrEmpty(request.DescriptionText))
                throw new SupportSubmissionException(
                    "Enter a short description of the support need.",
                    SupportErrorKind.MissingDescription);

            switch (request.Destination)
            {
                case SupportTicketDestination.NewTicket:
                    if (string.IsNullOrEmpty(request.RequesterEmail))
                        throw new SupportSubmissionException(
                            "Enter the requester email address for a new ticket.",
                            SupportErrorKind.MissingRequesterEmail);
                    if (!IsPlausibleEmail(request.RequesterEmail))
                        throw new SupportSubmissionException(
                            "The requester email address is not formatted correctly.",
                            SupportErrorKind.InvalidEmailFormat);
                    if (string.IsNullOrEmpty(request.Subject))
                        throw new SupportSubmissionException(
                            "Enter a subject for the new ticket.",
                            SupportErrorKind.MissingSubject);
                    break;

                case SupportTicketDestination.ExistingTicket:
                    // Only positive integers are accepted. For example, " 123 " passes after
                    // trimming, while "0", "-5" or "#123" are rejected.
                    if (!int.TryParse(request.ExistingTicketId, out var id) || id <= 0)
                        throw new SupportSubmissionException(
                            "Enter a numeric Freshdesk ticket ID.",
                            SupportErrorKind.InvalidTicketId);
                    if (string.IsNullOrEmpty(request.RequesterEmail))
                        throw new SupportSubmissionException(
                            "Enter the email address used when this ticket was created.",
                            SupportErrorKind.MissingRequesterEmail);
                    if (!IsPlausibleEmail(request.RequesterEmail))
                        throw new SupportSubmissionException(
                            "The email address is not formatted correctly.",
                            SupportErrorKind.InvalidEmailFormat);
                    break;
            }
        }

        /// <summary>
        /// Returns whether <paramref name="raw"/> looks like a plausible email address.
        /// Rejects: empty input, embedded whitespace, missing local-part or domain,
        /// missing TLD, empty domain labels, or a TLD shorter than two letters.
        /// This is a syntactic check, not a deliverability check — a malformed-but-syntactic
        /// address can still bounce server-side.
        /// </summary>
        private static bool IsPlausibleEmail(string? raw)
        {
            if (string.IsNullOrEmpty(raw)) return false;
            if (System.Text.RegularExpressions.Regex.IsMatch(raw, @"\s")) return false;
            var parts = raw.Split('@');
            if (parts.Length != 2) return false;
            if (parts[0].Length == 0 || parts[1].Length == 0) return false;
            var domainLabels = parts[1].Split('.');
            if (domainLabels.Length < 2) return false;
            foreach (var label in domainLabels)
                if (label.Length == 0) return false;
            return domainLabels[^1].Length >= 2;
        }

        // ── File I/O ────────────────────────────────────────────────────────────────

        /// <summary>
        /// Computes the SHA-256 digest of a file using a streaming read.
        /// Supports cancellation. Returns lowercase hex string, matching Python's hashlib.sha256.
        /// </summary>
        private static async Task<string> ComputeSha256StreamingAsync(string filePath, CancellationToken cancellationToken)
        {
            // Opens the file with a 1 MiB (1 << 20) buffer and asynchronous I/O, so a large bundle
            // is hashed without being loaded whole into memory. FileShare.Read lets other readers
            // open the file at the same time.
            await using var stream = new FileStream(
                filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1 << 20, useAsync: true);
            byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken);
            // Convert.ToHexString returns uppercase, so it is lowered here. This gives 64
            // lowercase hex characters for the 32-byte digest.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        // ── Pending state for retry ──────────────────────────────────────────────────

        /// <summary>Holds the post-upload state so ticket creation can be retried without re-uploading.</summary>
        private sealed class PendingTicketState
        {
            /// <summary>
            /// Holds a reference to the same request object that was validated and trimmed, so a
            /// retry sends the same field values.
            /// </summary>
            public SupportSubmissionRequest Request { get; init; } = null!;
            public string BundlePath { get; init; } = "";
            public string BundleSha256 { get; init; } = "";
            public string ObjectUrl { get; init; } = "";
        }

        private PendingTicketState? _pendingTicket;

        // ── Logging bridge ───────────────────────────────────────────────────────────

        /// <summary>
        /// Thin wrapper exposing <c>_log.Append(message)</c>. Delegates directly to the static
        /// LogManager so support messages appear in the standard log.
        /// Log-sink failures are swallowed to keep the support submission
        /// pipeline resilient.
        /// </summary>
        private sealed class LogManagerFacade
        {
            public void Append(string message)
            {
                // Logging failures are swallowed so that a broken log sink cannot fail a
                // submission.
                try { LogManager.AppendLine(message); } catch { /* never fatal */ }
            }
        }
    }
}
