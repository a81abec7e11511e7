using System.Windows.Forms;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace CalleVio.Win;

internal sealed class ApiClient
{
    // A generous per-request ceiling, relaxed from HttpClient's 100s default: the upload is now its
    // own request (see UploadBlobAsync), but a share link still returns the whole card with the
    // platform result inline, and a slow link rather than a genuine failure shouldn't be what
    // abandons a send that actually went through.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching when reading, so server
    /// fields like "blobName" bind to BlobName.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly AuthService auth;

    private sealed record GifBlob(string BlobName);

    public ApiClient(AuthService auth) => this.auth = auth;

    public Task<UploadTicket> CreateUploadUrlAsync(string contentType) =>
        // Retried because App Service puts the platform auth/front gateway in front of /api/*: a
        // bare Error 500 from that gateway (no JSON body) is transient and invisible to our app,
        // and failing it here cost the whole capture, which is gone from the device once stopped.
        WithTransportRetry(() => PostAsync<UploadTicket>(
            "recordings/upload-url", new { contentType }));

    public Task<ReservedLink> ReserveLinkAsync(string contentType, string title, bool titleIsDefault = true) =>
        // Retried for the same reason as the other two — this is the first of the two calls a send
        // now makes, so it's the one most exposed to a passing gateway hiccup.
        WithTransportRetry(() => PostAsync<ReservedLink>("recordings/reserve-link",
            new { contentType, title, titleIsDefault }));

    public async Task<string> ConvertToGifAsync(string blobName) =>
        (await PostAsync<GifBlob>("recordings/to-gif", new { blobName })).BlobName;

    /// <summary>Builds the recording's link: its library row, a permanent slug, and the watchable page URL.</summary>
    public Task<ShareLink> CreateShareLinkAsync(string blobName, string title, ViewerSelection? viewers = null,
        string? posterBlobName = null, bool titleIsDefault = false, string? slug = null, bool notifyOnStart = false) =>
        // Retried for the same reason as the other two calls: this is the call most likely to hit the
        // gateway's Error 500, and since the upload already succeeded, retrying it is always safe.
        WithTransportRetry(() =>
        {
            // The body is rebuilt on each retry from the same captured arguments, so every attempt
            // sends identical content.
            const string path = "recordings/share-link";
            // Fire-and-forget captures and the resend path attach no viewers — the body simply omits
            // them so the server treats that as "no change" instead of clearing an existing list.
            object body = viewers is { IsEmpty: false }
                ? new
                {
                    blobName, title, posterBlobName, titleIsDefault, slug,
                    groupIds = viewers.GroupIds,
                    individualUserIds = viewers.IndividualUserIds,
                    customerEmails = viewers.CustomerEmails,
                    askSeenProof = viewers.AskSeenProof,
                    askQuiz = viewers.AskQuiz,
                    questionCount = viewers.QuestionCount,
                    notifyOnStart = viewers.NotifyOnStart,
                }
                // A resend reuses the stored audience (no viewers in the body), so its flags travel on
                // their own — otherwise a link that starts watching later couldn't be told about.
                : new { blobName, title, posterBlobName, titleIsDefault, slug, notifyOnStart = viewers?.NotifyOnStart ?? notifyOnStart };
            return PostAsync<ShareLink>(path, body);
        });

    public Task<QuizStatus> QuizStatusAsync(int videoId) =>
        GetAsync<QuizStatus>($"videos/{videoId}/quiz");

    /// <summary>
    /// Confirms the generated quiz (optionally editing which questions stay). A caller that supplies
    /// `custom` is saving a hand-written quiz.
    /// </summary>
    public Task<QuizStatus> ConfirmQuizAsync(int videoId, List<int>? includedIds = null,
        List<QuizDraft>? custom = null, bool useRecommended = false, bool autoConfirm = false) =>
        PostAsync<QuizStatus>($"videos/{videoId}/quiz", new
        {
            includedIds,
            custom = custom?.Select(q => new { q.Text, q.Options, correctIndex = q.CorrectIndex }),
            useRecommended,
            autoConfirm,
        });

    public Task<List<DirectoryUser>> SearchUsersAsync(string query) =>
        GetAsync<List<DirectoryUser>>("users/search?q=" + Uri.EscapeDataString(query));

    public Task<List<VideoGroup>> ListGroupsAsync() =>
        GetAsync<List<VideoGroup>>("groups");

    public Task<List<LibraryItem>> ListMyLinksAsync() =>
        GetAsync<List<LibraryItem>>("recordings/links");

    public Task<List<VideoFolder>> ListFoldersAsync() =>
        GetAsync<List<VideoFolder>>("folders");

    /// <summary>Creates a folder in the signed-in player's OWN workspace.</summary>
    public Task<VideoFolder> CreateFolderAsync(string name) =>
        PostAsync<VideoFolder>("folders", new { name });

    /// <summary>
    /// Files a link in a folder of your own (null = back at the library root). The server refuses any
    /// folder some organization owns — a capture's administrator takes over where the file lands.
    /// </summary>
    public Task SetCaptureFolderAsync(string slug, int? folderId) =>
        SendEmptyAsync(HttpMethod.Patch, $"recordings/links/{Uri.EscapeDataString(slug)}/folder", new { folderId });

    /// <summary>
    /// Diagnostics upload: the recent main log plus the elevated child's log.
    /// </summary>
    public Task SendDiagnosticsAsync(string platform, string version, string log, bool automatic) =>
        SendEmptyAsync(HttpMethod.Post, "support/desktop-logs", new { platform, version, log, automatic });

    /// <summary>
    /// Best-effort, fire-and-forget record of a sign-in that didn't reach a token (the server half of
    /// the desktop auth telemetry — the device half is <see cref="AuthTelemetry"/>). Swallows its own
    /// failures: this is exactly the path that runs when the network or the server is the problem,
    /// and a diagnostic ping must never turn a recoverable sign-in failure into an unhandled one.
    /// </summary>
    public void ReportAuthEvent(string eventName, string code, string hint) =>
        _ = Task.Run(async () =>
        {
            // The try covers everything, including the version lookup, so nothing from this
            // background task is ever left unobserved.
            try
            {
                // This drops any build metadata after '+', e.g. "2.3.1+9f0c" is sent as "2.3.1".
                var version = Application.ProductVersion.Split('+')[0];
                using var request = new HttpRequestMessage(HttpMethod.Post, Config.ApiBaseUrl + "support/desktop-auth")
                { Content = JsonContent.Create(new { platform = "windows", version, @event = eventName, code, hint }, options: Json) };
                (await Http.SendAsync(request)).Dispose();
            }
            catch { /* telemetry never throws upward */ }
        });

    /// <summary>Applies a recorded link's watcher audience — the same chips a fresh send carries.</summary>
    public Task<ShareLink> AssignViewersAsync(string slug, ViewerSelection viewers) =>
        PostAsync<ShareLink>($"recordings/links/{Uri.EscapeDataString(slug)}/viewers", new
        {
            groupIds = viewers.GroupIds,
            individualUserIds = viewers.IndividualUserIds,
            customerEmails = viewers.CustomerEmails,
            askSeenProof = viewers.AskSeenProof,
            askQuiz = viewers.AskQuiz,
            questionCount = viewers.QuestionCount,
            notifyOnStart = viewers.NotifyOnStart,
        });

    public Task UploadBlobAsync(string filePath, string uploadUrl, string contentType) =>
        WithTransportRetry(async () =>
        {
            // The file is opened inside the retried lambda, so every attempt streams the whole
            // file from its start rather than from where a failed attempt stopped.
            using var file = File.OpenRead(filePath);
            using var request = new HttpRequestMessage(HttpMethod.Put, uploadUrl);
            // Azure Blob Storage's Put Blob requires this header to say which blob type to create.
            request.Headers.Add("x-ms-blob-type", "BlockBlob");
            request.Content = new StreamContent(file);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // The timeout on the shared client also bounds this upload, so a file that takes
            // longer than 15 minutes to send is cut off as a transport fault and retried.
            using var response = await Http.SendAsync(request);
            // A 5xx from the storage is transient: HttpRequestException with its status, which is retried.
            if ((int)response.StatusCode >= 500) response.EnsureSuccessStatusCode();
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(Loc.T("Upload failed (HTTP {status}).", ("status", ((int)response.StatusCode).ToString())));
            // The value only satisfies WithTransportRetry's generic signature.
            return true;
        });

    private async Task<T> GetAsync<T>(string path)
    {
        for (var attempt = 1; ; attempt++)
        {
            // A fresh request is built on every pass because an HttpRequestMessage that has been
            // sent cannot be sent again. The token is also re-read each time, so the second pass
            // after a 401 carries whatever GetTokenAsync returns then.
            using var request = new HttpRequestMessage(HttpMethod.Get, Config.ApiBaseUrl + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await auth.GetTokenAsync());
            using var response = await Http.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // This runs before the retry, so an update_required 401 ends the call at once
                // instead of spending the second attempt.
                await ThrowIfUpdateRequiredAsync(response);
                // Only the first 401 loops back. A second one falls through to
                // EnsureSuccessStatusCode and throws, so a rejected token costs at most two
                // requests.
                if (attempt == 1) continue;
            }
            response.EnsureSuccessStatusCode();
            // The null-forgiving operator hides one case: a body that is literally JSON null
            // yields null for reference types.
            return (await response.Content.ReadFromJsonAsync<T>(Json))!;
        }
    }

    private async Task<T> PostAsync<T>(string path, object body)
    {
        for (var attempt = 1; ; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Config.ApiBaseUrl + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await auth.GetTokenAsync());
            request.Content = JsonContent.Create(body);
            using var response = await Http.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                await ThrowIfUpdateRequiredAsync(response);
                if (attempt == 1) continue;
            }
            if (!response.IsSuccessStatusCode)
            {
                string? title = null, detail = null, code = null;
                try
                {
                    // Error bodies are often problem JSON. An empty or non-JSON body makes this
                    // throw, which leaves all three fields null.
                    var problem = await response.Content.ReadFromJsonAsync<JsonElement>();
                    title = problem.TryGetProperty("title", out var titleValue) ? titleValue.GetString() : null;
                    detail = problem.TryGetProperty("detail", out var detailValue) ? detailValue.GetString() : null;
                    code = problem.TryGetProperty("code", out var codeValue) ? codeValue.GetString() : null;
                }
                catch { /* non-JSON error body: keep the status-code message */ }

                // A bare 5xx (the gateway's Error 500: no problem body) throws HttpRequestException
                // with its status, which WithTransportRetry retries.
                if ((int)response.StatusCode >= 500 && title is null && detail is null)
                    response.EnsureSuccessStatusCode();
                // A plan refusal needs both status 402 and code "plan_limit". Any other 402
                // becomes a plain InvalidOperationException.
                if (response.StatusCode == HttpStatusCode.PaymentRequired && code == "plan_limit")
                    throw new PlanLimitException(detail ?? Loc.T("Your organization's plan doesn't allow this yet."));
                // The most specific text wins: detail, then title, then the status number, e.g.
                // "The server returned HTTP 404."
                throw new InvalidOperationException(
                    detail ?? title ?? Loc.T("The server returned HTTP {status}.", ("status", ((int)response.StatusCode).ToString())));
            }
            return (await response.Content.ReadFromJsonAsync<T>(Json))!;
        }
    }

    /// <summary>For calls that return nothing on success — still retried once through a 401's refresh.</summary>
    private async Task SendEmptyAsync(HttpMethod method, string path, object body)
    {
        for (var attempt = 1; ; attempt++)
        {
            using var request = new HttpRequestMessage(method, Config.ApiBaseUrl + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await auth.GetTokenAsync());
            request.Content = JsonContent.Create(body);
            using var response = await Http.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                await ThrowIfUpdateRequiredAsync(response);
                if (attempt == 1) continue;
            }
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    Loc.T("The server returned HTTP {status}.", ("status", ((int)response.StatusCode).ToString())));
            // Any 2xx ends the call without reading the body.
            return;
        }
    }

    /// <summary>
    /// A stale client's token is rejected rather than honoured (the API stopped tolerating skew), so
    /// the 401 often arrives without our header. Surfacing it as a blanket sign-in failure sent
    /// customers to a "try re-logging in" that could never work — this turns it into the one accurate
    /// instruction, while leaving every other 401 on its existing path.
    /// </summary>
    private static async Task ThrowIfUpdateRequiredAsync(HttpResponseMessage response)
    {
        try
        {
            // Reading the body here consumes it. Any JSON, empty or non-JSON failure is swallowed
            // by the filter below, so only UpdateRequiredException ever escapes.
            var problem = await response.Content.ReadFromJsonAsync<JsonElement>();
            if (problem.TryGetProperty("code", out var code) && code.GetString() == "update_required")
                throw new UpdateRequiredException();
        }
        catch (Exception ex) when (ex is not UpdateRequiredException) { /* no code — normal 401 handling */ }
    }

    /// <summary>
    /// Retries a call whose reply never arrived intact — a transport fault (timeout, dropped
    /// connection, a broken body mid-download) or an HTTP 5xx. Every call this wraps is safe to
    /// repeat: they read, or create a not-yet-referenced upload slot. Anything else (401 included)
    /// fails through on the first attempt. Backoff 1s, then 2s.
    /// </summary>
    private static async Task<T> WithTransportRetry<T>(Func<Task<T>> operation, int attempts = 3)
    {
        for (var i = 1; ; i++)
        {
            try
            {
                // Only an HttpRequestException can retry. With no StatusCode it is a transport
                // fault; otherwise only 500, 502, 503 and 504 qualify. Any other exception, and
                // the last attempt's failure, propagate unchanged.
                return await operation();
            }
            catch (HttpRequestException ex) when (i < attempts && (!ex.StatusCode.HasValue
                || ex.StatusCode is HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway
                    or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout))
            {
                // The delay grows with the attempt number. With the default 3 attempts that means
                // 1s after the first failure, 2s after the second, and the third failure is
                // thrown.
                await Task.Delay(TimeSpan.FromSeconds(i));
            }
        }
    }
}
