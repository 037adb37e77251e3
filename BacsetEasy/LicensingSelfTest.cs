/*
 * Runs a self-contained check of the licensing client, entitlement manager and license state
 * store, returning true only if every expected behaviour holds and false on the first mismatch or
 * on any exception. Fake HTTP handlers stand in for the network: QueueHandler replays canned
 * responses in order and records details of the last request, and ThrowingHandler fails every send
 * to simulate an outage. A fixed clock is injected into each EntitlementManager, so grace periods,
 * trial expiry and clock rollback can be tested deterministically. The scenarios share one state
 * file, so later steps depend on what earlier steps saved or cleared.
 */
using TellaNex.Licensing;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace BacsetEasy;

internal static class LicensingSelfTest
{
    public static bool Run()
    {
        // A fresh GUID in "N" format (32 hex digits, no hyphens) gives each run its own temporary
        // directory, so runs cannot see each other's license file.
        var directory = Path.Combine(Path.GetTempPath(), "fieldlink-license-test-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(directory, "license.dat");
        try
        {
            var activationPayload = "{\"success\":true,\"message\":\"Activated.\",\"activationToken\":\"test-token-never-plaintext\",\"productId\":\"fieldlink-configurator\",\"productName\":\"FieldLink Configurator\",\"expiresAt\":null,\"gracePeriodDays\":7,\"maxActivations\":1,\"currentActivations\":1}";
            var activationResponse = JsonResponse(HttpStatusCode.OK, activationPayload);
            var blockedDiagnosticResponse = new HttpResponseMessage(HttpStatusCode.Forbidden)
            {
                Content = new StringContent("403 - Forbidden | Access to this page is forbidden.", Encoding.UTF8, "text/html")
            };
            var refreshedResponse = JsonResponse(
                HttpStatusCode.OK,
                "{\"success\":true,\"message\":\"License active.\",\"activationToken\":\"refreshed-token\",\"productId\":\"fieldlink-configurator\",\"productName\":\"FieldLink Configurator\",\"expiresAt\":null,\"gracePeriodDays\":7,\"maxActivations\":1,\"currentActivations\":1}");
            // Queue order is the contract. Activation must consume the 403 HTML page and then the
            // activation JSON, which leaves the refreshed reply for the forced validation further
            // down.
            var handler = new QueueHandler(blockedDiagnosticResponse, activationResponse, refreshedResponse);
            using var client = new LicensingClient(
                "https://license-api.example",
                "fieldlink-configurator",
                "1.1.13",
                handler);
            var store = new WindowsLicenseStateStore("fieldlink-configurator", path);
            // Every manager below reads time only through nowProvider, and the offsets (+2 days,
            // +15 days, -1 hour) are all measured from this fixed instant.
            var now = new DateTimeOffset(2026, 8, 13, 12, 0, 0, TimeSpan.Zero);
            var manager = new EntitlementManager(client, store, nowProvider: () => now);

            // The key and email are padded and in mixed case. Later checks expect the decoded
            // request to contain the upper-case key and the lower-case email, so trimming and case
            // normalization must happen before sending.
            var result = manager.ActivateAsync("  af-test-key-1234  ", "  TEST@EXAMPLE.COM ").GetAwaiter().GetResult();
            // Two calls means activation got past the blocked 403 HTML reply and used the
            // activation JSON.
            if (!result.CanUsePaidFeatures || handler.CallCount != 2)
            {
                return false;
            }

            // The request must carry no query string, which keeps the key and email out of the
            // URL.
            if (handler.LastRequestPath != "/api/v1/check-license.php" || handler.LastRequestQuery != string.Empty)
            {
                return false;
            }
            // Activation must not send an operation header value; only trial operations are
            // expected to set it.
            if (handler.LastOperation != string.Empty)
            {
                return false;
            }
            if (handler.LastUserAgent != "TellaNex-fieldlink-configurator/1.1.13")
            {
                return false;
            }
            if (!handler.LastAccept.Contains("application/json", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Neither the normalized key nor the email may appear as plain text in the raw body.
            // They are expected only inside the base64 payload checked next.
            if (handler.LastBody.Contains("AF-TEST-KEY-1234", StringComparison.Ordinal) ||
                handler.LastBody.Contains("test@example.com", StringComparison.Ordinal))
            {
                return false;
            }
            // The body must be a JSON object with a string "payload". Its base64 must decode to
            // UTF-8 text containing the key and email. Invalid base64 throws and is turned into
            // false by the outer catch.
            using (var outer = JsonDocument.Parse(handler.LastBody))
            {
                if (!outer.RootElement.TryGetProperty("payload", out var payloadProperty))
                {
                    return false;
                }

                var payload = payloadProperty.GetString();
                if (string.IsNullOrWhiteSpace(payload))
                {
                    return false;
                }

                var decodedRequest = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
                if (!decodedRequest.Contains("AF-TEST-KEY-1234", StringComparison.Ordinal) ||
                    !decodedRequest.Contains("test@example.com", StringComparison.Ordinal))
                {
                    return false;
                }
            }
            if (handler.LastMethod != HttpMethod.Post)
            {
                return false;
            }
            // The pattern "is not > 0" is true for both null and 0, so a body with an unknown or
            // zero length fails.
            if (handler.LastContentLength is not > 0)
            {
                return false;
            }

            // The raw file bytes must contain none of the key, email or activation token as plain
            // text, yet Load must still return the token. The store therefore has to transform
            // what it writes and reverse it on load.
            var storedBytes = File.ReadAllBytes(path);
            var storedText = Encoding.UTF8.GetString(storedBytes);
            if (storedText.Contains("AF-TEST-KEY", StringComparison.OrdinalIgnoreCase) ||
                storedText.Contains("test@example.com", StringComparison.OrdinalIgnoreCase) ||
                storedText.Contains("test-token-never-plaintext", StringComparison.Ordinal))
            {
                return false;
            }

            var loaded = store.Load();
            if (loaded?.ActivationToken != "test-token-never-plaintext")
            {
                return false;
            }

            // A separate handler and client are used so this call does not take anything from the
            // activation handler's queue.
            var diagnosticHandler = new QueueHandler(JsonResponse(
                HttpStatusCode.OK,
                "{\"success\":true,\"message\":\"Diagnostic report delivered directly to TellaNex.\"}"));
            using (var errorClient = new LicensingClient(
                "https://license-api.example",
                "fieldlink-configurator",
                "1.1.13",
                diagnosticHandler))
            {
                // GetResult blocks until the task finishes, so reading diagnostic.Result
                // afterwards does not wait again.
                var diagnostic = errorClient.SubmitErrorReportAsync("test-token-never-plaintext", "redacted diagnostic text");
                diagnostic.GetAwaiter().GetResult();
                // The report must succeed, go to the error-report path and carry a non-blank
                // Idempotency-Key header.
                if (!diagnostic.Result.Success ||
                    diagnosticHandler.LastRequestPath != "/api/v1/error-report.php" ||
                    string.IsNullOrWhiteSpace(diagnosticHandler.LastIdempotencyKey))
                {
                    return false;
                }

                using (var diagnosticDocument = JsonDocument.Parse(diagnosticHandler.LastBody))
                {
                    if (!diagnosticDocument.RootElement.TryGetProperty("payload", out var payloadProperty))
                    {
                        return false;
                    }

                    var payload = payloadProperty.GetString();
                    if (string.IsNullOrWhiteSpace(payload))
                    {
                        return false;
                    }

                    var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
                    // The report text and the token must be found only after decoding; the report
                    // text appearing anywhere in the raw body fails the check.
                    if (!decoded.Contains("redacted diagnostic text", StringComparison.Ordinal) ||
                        !decoded.Contains("test-token-never-plaintext", StringComparison.Ordinal) ||
                        diagnosticHandler.LastBody.Contains("redacted diagnostic text", StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
            }

            // The authorize reply returns an operation id with one card program left. The
            // completion reply shows card programs at zero, as expected once the operation has
            // been used.
            var trialOperationHandler = new QueueHandler(
                JsonResponse(HttpStatusCode.OK,
                    "{\"success\":true,\"message\":\"Trial operation authorized.\",\"isTrial\":true,\"trialCardProgramsRemaining\":1,\"trialAddressChangesRemaining\":1,\"trialPointWritesRemaining\":5,\"trialOperationId\":\"0123456789abcdef0123456789abcdef\"}"),
                JsonResponse(HttpStatusCode.OK,
                    "{\"success\":true,\"message\":\"Trial operation verified.\",\"isTrial\":true,\"trialCardProgramsRemaining\":0,\"trialAddressChangesRemaining\":1,\"trialPointWritesRemaining\":5}"));
            using (var trialClient = new LicensingClient(
                "https://license-api.example",
                "fieldlink-configurator",
                "1.1.18",
                trialOperationHandler))
            {
                var authorized = trialClient.AuthorizeTrialOperationAsync("trial-token", "card_program").GetAwaiter().GetResult();
                // Authorizing must return the queued operation id, use the trial-operation path,
                // set the operation header to "trial-operation" and send an Idempotency-Key.
                if (!authorized.IsTrial ||
                    authorized.TrialOperationId != "0123456789abcdef0123456789abcdef" ||
                    trialOperationHandler.LastRequestPath != "/api/v1/trial-operation.php" ||
                    trialOperationHandler.LastOperation != "trial-operation" ||
                    string.IsNullOrWhiteSpace(trialOperationHandler.LastIdempotencyKey))
                {
                    return false;
                }
                // The equality check above has already confirmed that TrialOperationId holds the
                // expected value. A call count of exactly 2 shows the authorize and complete steps
                // each made one request.
                var completed = trialClient.CompleteTrialOperationAsync("trial-token", authorized.TrialOperationId!).GetAwaiter().GetResult();
                if (!completed.IsTrial ||
                    completed.TrialCardProgramsRemaining != 0 ||
                    trialOperationHandler.CallCount != 2)
                {
                    return false;
                }
            }

            // An unforced validation right after activation must reuse the stored state without a
            // request, so the call count stays at 2.
            var revalidation = manager.ValidateAsync().GetAwaiter().GetResult();
            if (!revalidation.CanUsePaidFeatures || handler.CallCount != 2)
            {
                return false;
            }

            // Forcing validation uses the third queued reply, and the stored token must be
            // replaced by the refreshed one.
            var forced = manager.ValidateAsync(force: true).GetAwaiter().GetResult();
            if (!forced.CanUsePaidFeatures || handler.CallCount != 3 || store.Load()?.ActivationToken != "refreshed-token")
            {
                return false;
            }

            if (handler.LastRequestPath != "/api/v1/check-license.php")
            {
                return false;
            }

            // Overwrites the stored state with one stamped at the fixed instant and using 7 as its
            // grace value. The offline checks that follow rely on this timestamp.
            store.Save(new LicenseState("saved-token", now, 7, "FieldLink Configurator"));
            var offlineClient = new LicensingClient(
                "https://license-api.example",
                "fieldlink-configurator",
                "1.1.13",
                new ThrowingHandler());
            try
            {
                // Two days after the stored timestamp, with every request failing, the manager
                // must fall back to OfflineGrace and keep paid features enabled.
                var futureManager = new EntitlementManager(offlineClient, store, nowProvider: () => now.AddDays(2));
                var offline = futureManager.ValidateAsync(force: true).GetAwaiter().GetResult();
                if (offline.Status != EntitlementStatus.OfflineGrace || !offline.CanUsePaidFeatures)
                {
                    return false;
                }
            }
            finally
            {
                offlineClient.Dispose();
            }

            store.Save(new LicenseState(
                "trial-token",
                now,
                7,
                "FieldLink Configurator",
                now.AddDays(14),
                IsTrial: true,
                TrialCardProgramsRemaining: 1,
                TrialAddressChangesRemaining: 1,
                TrialPointWritesRemaining: 5));
            var trialOfflineClient = new LicensingClient(
                "https://license-api.example",
                "fieldlink-configurator",
                "1.1.18",
                new ThrowingHandler());
            try
            {
                // Fifteen days on is past the trial expiry of now + 14. Offline, this must report
                // Expired and deny paid features.
                var trialOffline = new EntitlementManager(
                    trialOfflineClient,
                    store,
                    nowProvider: () => now.AddDays(15))
                    .ValidateAsync(force: true).GetAwaiter().GetResult();
                if (trialOffline.Status != EntitlementStatus.Expired || trialOffline.CanUsePaidFeatures)
                {
                    return false;
                }
            }
            finally
            {
                trialOfflineClient.Dispose();
            }

            // A 403 JSON reply with success false stands for a revoked license. The manager must
            // report ActionRequired, deny paid features, clear the stored state and return no
            // last-validated time.
            using var revokedClient = new LicensingClient(
                "https://license-api.example",
                "fieldlink-configurator",
                "1.1.13",
                new QueueHandler(JsonResponse(HttpStatusCode.Forbidden, "{\"success\":false,\"message\":\"License revoked.\"}")));
            var revoked = new EntitlementManager(revokedClient, store, nowProvider: () => now.AddDays(2))
                .ValidateAsync(force: true).GetAwaiter().GetResult();
            // Load returning null shows that revocation deleted the trial state saved earlier.
            if (revoked.Status != EntitlementStatus.ActionRequired || revoked.CanUsePaidFeatures || store.Load() is not null || revoked.LastValidatedUtc is not null)
            {
                return false;
            }

            // Revocation left the store empty, so a state is saved again for the clock rollback
            // and deactivation checks.
            store.Save(new LicenseState("saved-token", now, 7, "FieldLink Configurator"));
            using var clockTamperClient = new LicensingClient(
                "https://license-api.example",
                "fieldlink-configurator",
                "1.1.13",
                new ThrowingHandler());
            // The clock reads one hour before the last validation. That must be reported as
            // ActionRequired even though the network is down.
            var tampered = new EntitlementManager(clockTamperClient, store, nowProvider: () => now.AddHours(-1))
                .ValidateAsync(force: true).GetAwaiter().GetResult();
            if (tampered.Status != EntitlementStatus.ActionRequired)
            {
                return false;
            }

            using var deactivateThrowingClient = new LicensingClient(
                "https://license-api.example",
                "fieldlink-configurator",
                "1.1.13",
                new ThrowingHandler());
            var failedDeactivation = new EntitlementManager(deactivateThrowingClient, store, nowProvider: () => now);
            // Deactivation with the network down must throw LicenseApiException. Returning
            // normally counts as a failure.
            try
            {
                failedDeactivation.DeactivateAsync().GetAwaiter().GetResult();
                return false;
            }
            catch (LicenseApiException) { }
            // A failed deactivation must leave the stored token unchanged.
            return store.Load()?.ActivationToken == "saved-token";
        }
        catch
        {
            // Any unexpected exception, including JSON or base64 parse errors, means the self-test
            // failed.
            return false;
        }
        finally
        {
            // Cleanup removes only license.dat and then the directory without recursion. If
            // anything else is left in the directory, the delete fails and the error is swallowed
            // so cleanup never hides the result.
            try
            {
                if (File.Exists(path)) File.Delete(path);
                if (Directory.Exists(directory)) Directory.Delete(directory);
            }
            catch { }
        }
    }

    /// <summary>
    /// Builds a response with UTF-8 JSON content and the application/json media type. Each call
    /// creates a new message, so queued responses are never shared.
    /// </summary>
    private static HttpResponseMessage JsonResponse(HttpStatusCode status, string json)
    {
        return new HttpResponseMessage(status)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
    }

    /// <summary>
    /// Returns its preset responses one per request in first-in, first-out order. It keeps only the
    /// most recent request's details, so checks after a multi-request operation see its final
    /// request.
    /// </summary>
    private sealed class QueueHandler : HttpMessageHandler
    {
        private readonly Queue<HttpResponseMessage> responses;

        public QueueHandler(params HttpResponseMessage[] responses)
        {
            this.responses = new Queue<HttpResponseMessage>(responses);
        }

        public int CallCount { get; private set; }

        public string LastBody { get; private set; } = string.Empty;

        public string LastUserAgent { get; private set; } = string.Empty;

        public string LastAccept { get; private set; } = string.Empty;

        public string LastRequestPath { get; private set; } = string.Empty;

        public string LastRequestQuery { get; private set; } = string.Empty;

        public string LastOperation { get; private set; } = string.Empty;

        public HttpMethod LastMethod { get; private set; } = HttpMethod.Get;

        public long? LastContentLength { get; private set; }

        public string LastIdempotencyKey { get; private set; } = string.Empty;

        /// <summary>
        /// The request is recorded before the queue is checked. A request beyond the queued
        /// responses therefore still raises CallCount and the recorded details before it throws.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            CallCount++;
            LastBody = request.Content is null
                ? string.Empty
                : await request.Content.ReadAsStringAsync(cancellationToken);
            LastUserAgent = request.Headers.UserAgent.ToString();
            LastAccept = request.Headers.Accept.ToString();
            LastRequestPath = request.RequestUri?.AbsolutePath ?? string.Empty;
            LastRequestQuery = request.RequestUri?.Query ?? string.Empty;
            // A missing header is stored as empty, and only the first value counts when several
            // are present.
            LastOperation = request.Headers.TryGetValues("X-TellaNex-Operation", out var operations)
                ? operations.FirstOrDefault() ?? string.Empty
                : string.Empty;
            LastMethod = request.Method;
            LastContentLength = request.Content?.Headers.ContentLength;
            // Stored as empty when absent, which the checks above treat as a missing key.
            LastIdempotencyKey = request.Headers.TryGetValues("Idempotency-Key", out var keys)
                ? keys.FirstOrDefault() ?? string.Empty
                : string.Empty;
            if (responses.Count == 0)
            {
                throw new InvalidOperationException("No test response was queued.");
            }

            return responses.Dequeue();
        }
    }

    /// <summary>
    /// Fails every send with HttpRequestException, the exception type the offline, clock rollback
    /// and deactivation checks use to simulate a network outage.
    /// </summary>
    private sealed class ThrowingHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            throw new HttpRequestException("Simulated network outage.");
        }
    }
}
