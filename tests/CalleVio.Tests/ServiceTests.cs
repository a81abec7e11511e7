/*
 * Integration tests of ApiClient, AuthService and TrayContext against a local server process
 * started from the repository's build. That server listens on a loopback port picked once for the
 * whole run. A module initializer points the client's base URL and sign-in user at it through
 * environment variables. Each test instance gets its own data folder, and Dispose kills whichever
 * server it started. The retry tests instead listen on the same port with an HttpListener that
 * plays a scripted queue of replies and counts the requests it served.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using CalleVio.Win;

// Mono runs module initializers on first use without making parallel test threads wait for them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalleVio.Tests;

public class ServiceTests : IDisposable
{
    /// <summary>
    /// Static, so the module initializer and every test use the same port; the initializer reading
    /// it runs the field's initializer first.
    /// </summary>
    static readonly int Port = FreePort();
    readonly ApiClient api = new(new AuthService());
    /// <summary>
    /// The process started by the latest Serve call, killed in Dispose.
    /// </summary>
    Process? server;
    /// <summary>
    /// A fresh data folder per test instance, so links stored by one test never appear in another's
    /// listing, which Assert.Single relies on.
    /// </summary>
    readonly string data = Path.Combine(TestHome.Root, Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("CALLEVIO_API_BASE_URL", $"http://127.0.0.1:{Port}/api/");
        Environment.SetEnvironmentVariable("CALLEVIO_SIGNIN_USER", "jane.doe@northwind.example");
    }

    /// <summary>
    /// Waiting for exit after Kill frees the port before the next test starts its own server.
    /// </summary>
    public void Dispose() { server?.Kill(); server?.WaitForExit(); }

    [Fact]
    public async Task A_shared_video_is_listed_with_its_length_poster_and_folder()
    {
        var slug = await ShareAsync();
        var folder = await api.CreateFolderAsync("Reviews");
        await api.SetCaptureFolderAsync(slug, folder.Id);
        var item = Assert.Single(await api.ListMyLinksAsync());
        // The one-second clip made by ShareAsync must come back with a one-second duration, a
        // poster and the folder just set.
        Assert.True(item is { IsVideo: true, DurationSeconds: 1, ThumbUrl: not null } && item.Slug == slug && item.FolderId == folder.Id);
    }

    [Fact]
    public async Task Viewers_and_the_chosen_quiz_land_on_the_server()
    {
        var slug = await ShareAsync();
        // An invalid outside address is refused, and the message quotes the offending entry.
        var bad = await Assert.ThrowsAsync<InvalidOperationException>(() => api.AssignViewersAsync(slug, new([], [], ["nope"])));
        Assert.Contains("\"nope\"", bad.Message);
        var link = await api.AssignViewersAsync(slug, new([(await api.SearchUsersAsync("ana"))[0].Id],
            [(await api.ListGroupsAsync()).Single(g => g.Name == "Sales").Id], ["a@b.example"], AskQuiz: true));
        Assert.Equal(5, link.AssignmentCount); // Ana, the three in Sales not on leave, the outside address
        var id = link.VideoId!.Value;
        Assert.Equal("pending", (await api.QuizStatusAsync(id)).Status);
        // The one-option question is refused, while the two-option question below is accepted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.ConfirmQuizAsync(id, [1], [new("Half?", ["Yes"], 0)]));
        var quiz = await api.ConfirmQuizAsync(id, [1], [new("Who owns it?", ["Finance", "Sales"], 1)]);
        // The confirmed quiz lists the chosen generated question, index 1, before the added one.
        Assert.Equal(new[] { "What is this video called?", "Who owns it?" }, quiz.Questions.Select(q => q.Text));
    }

    [Fact]
    public async Task Sign_in_renews_silently_a_refused_refresh_keeps_the_session_and_no_cached_account_signs_out()
    {
        var auth = new AuthService();
        await auth.SignOutAsync();
        // Set before Serve so that the server process inherits them: tokens last 1 second and
        // refresh tokens 4 seconds.
        Lifetimes("1", "4");
        try
        {
            Serve();
            // With the token cache emptied by SignOutAsync, the first sign-in asks for an email
            // address.
            Assert.True(await auth.NeedsEmailForFirstSignInAsync());
            await auth.GetTokenAsync();
            Assert.Equal("Jane Doe", auth.LastDisplayName);
            // Waiting past the 1-second token lifetime forces the next API call to renew the token
            // silently.
            await Task.Delay(1500);
            Assert.Empty(await new ApiClient(auth).ListMyLinksAsync());
            Assert.True(await auth.ProbeSessionAsync());
            // By now about 4.5 seconds have passed, beyond the 4-second refresh lifetime, so the
            // next refresh is refused.
            await Task.Delay(3000);

            // The program's session check, with the settings naming the user.
            var tray = (TrayContext)FormatterServices.GetUninitializedObject(typeof(TrayContext));
            var settings = Settings.Load();
            settings.DisplayName = "Jane Doe";
            Set(tray, "_settings", settings);
            Set(tray, "_auth", auth);
            Set(tray, "_signedInAs", "Jane Doe");
            var context = SynchronizationContext.Current;   // a NotifyIcon installs Windows Forms' own, which no loop pumps here
            Set(tray, "_tray", new System.Windows.Forms.NotifyIcon());
            // Restores the previous context so that the awaits below continue without needing a
            // pumped Windows Forms loop.
            SynchronizationContext.SetSynchronizationContext(context);
            Func<Task> verify = () => (Task)typeof(TrayContext).GetMethod("VerifySessionAsync", Private)!.Invoke(tray, new object[] { true });
            await verify();   // the refresh is refused: inconclusive, still signed in
            Assert.Equal("Jane Doe", typeof(TrayContext).GetField("_signedInAs", Private)!.GetValue(tray));
            await auth.SignOutAsync();
            await verify();   // no account left in the token cache
            Assert.Null(typeof(TrayContext).GetField("_signedInAs", Private)!.GetValue(tray));
            Assert.Null(Settings.Load().DisplayName);
            // Signing out through the session check also writes a line to the program's log file.
            Assert.Contains("Signed out of CalleVio", File.ReadAllText(FileLog.Path));
        }
        finally
        {
            // Clearing both variables makes later servers use their default lifetimes.
            Lifetimes(null, null);
            await auth.SignOutAsync();
        }
        Assert.Null(await auth.GetSignedInNameAsync());
    }

    [Fact]
    public async Task Diagnostics_reach_the_server()
    {
        Serve();
        await api.SendDiagnosticsAsync("windows", "1.0.0", "the log tail", false);
        // The server appends each diagnostics report to desktop-logs.jsonl in its data folder.
        Assert.Contains("the log tail", File.ReadAllText(Path.Combine(data, "desktop-logs.jsonl")));
    }

    [Theory]
    [InlineData("--share-cap 0", typeof(PlanLimitException))]
    [InlineData("--update-required", typeof(UpdateRequiredException))]
    public async Task Refusals_become_their_exceptions(string option, Type expected)
    {
        Serve(option);
        // The extra server option makes the reservation fail, and the client maps that refusal to
        // the expected exception type.
        Assert.IsType(expected, await Record.ExceptionAsync(() => api.ReserveLinkAsync("video/mp4", "x")));
    }

    [Theory]
    [InlineData("503 200", 2, null)]
    [InlineData("cut 200", 2, null)]
    [InlineData("401 200", 2, null)]
    [InlineData("404", 1, "No such link")]
    [InlineData("500 502 503", 3, "Response status code does not indicate success: 503 (Service Unavailable).")]
    [InlineData("503 200", 2, null, true)]   // the blob upload too
    public async Task Only_transport_faults_and_bare_5xx_are_retried(string script, int requests, string? error, bool upload = false)
    {
        var blob = Path.Combine(TestHome.Root, "blob.mp4");
        File.WriteAllText(blob, "video");
        // Each token is one reply: a status code, or "cut" for a response broken off mid-body; for
        // example, "500 502 503" yields three requests and surfaces the last status.
        var replies = new Queue<string>(script.Split(' '));
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        var served = Task.Run(async () =>
        {
            for (var n = 1; ; n++)
            {
                var response = (await listener.GetContextAsync()).Response;
                var reply = replies.Dequeue();
                // Declares 9 bytes, sends 1 and aborts, so the client sees a connection fault
                // rather than an HTTP status.
                if (reply == "cut") { response.ContentLength64 = 9; response.OutputStream.WriteByte(1); response.Abort(); continue; }
                response.StatusCode = int.Parse(reply);
                using (var w = new StreamWriter(response.OutputStream))
                    w.Write(reply == "200" ? "{\"slug\":\"s\"}" : reply == "404" ? "{\"detail\":\"No such link\"}" : "");
                // Returns the number of requests served once the script is used up; the test
                // compares it with the expected count.
                if (replies.Count == 0) return n;
            }
        });
        // A null expected error means the call finally succeeded; otherwise only the exception
        // message is compared.
        Assert.Equal(error, (await Record.ExceptionAsync(() => upload
            ? api.UploadBlobAsync(blob, $"http://127.0.0.1:{Port}/blob", "video/mp4") : api.ReserveLinkAsync("video/mp4", "x")))?.Message);
        Assert.Equal(requests, await served);
    }

    async Task<string> ShareAsync()
    {
        Serve();
        var v = Path.Combine(data, "v.mp4");
        // ffmpeg renders a one-second 160x90 test pattern at 5 frames per second, plus a
        // single-frame PNG used as the poster.
        Process.Start("ffmpeg", $"-v error -f lavfi -i testsrc=d=1:s=160x90:r=5 -pix_fmt yuv420p {v} -frames:v 1 {v}.png")!.WaitForExit();
        var reserved = await api.ReserveLinkAsync("video/mp4", "Demo");
        await api.UploadBlobAsync(v, reserved.UploadUrl, "video/mp4");
        var poster = await api.CreateUploadUrlAsync("image/png");
        await api.UploadBlobAsync(v + ".png", poster.UploadUrl, "image/png");
        // The share link reuses the reserved slug, so the returned slug matches the uploaded
        // video.
        return (await api.CreateShareLinkAsync(reserved.BlobName, "Demo", posterBlobName: poster.BlobName, slug: reserved.Slug)).Slug;
    }

    void Serve(string options = "")
    {
        // Runs the built server assembly with the port, this instance's data folder and any extra
        // options.
        server = Process.Start(new ProcessStartInfo("dotnet", $"{TestHome.Repo}/stubs/server/bin/Debug/net10.0/CalleVio.StandIn.dll "
            + $"--urls http://127.0.0.1:{Port} --data {data} {options}") { UseShellExecute = false, RedirectStandardOutput = true });
        // Reads the redirected output asynchronously so that the pipe is drained while the server
        // runs.
        server!.BeginOutputReadLine();
        using var http = new HttpClient();
        // Polls /_store up to 100 times at 100 ms; any HTTP reply counts as ready, since only
        // connection failures throw from Result.
        for (var i = 0; i < 100; i++, Thread.Sleep(100))
            try { http.GetAsync($"http://127.0.0.1:{Port}/_store").Result.Dispose(); return; } catch (AggregateException) { }
    }

    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    static void Set(object target, string field, object value) => target.GetType().GetField(field, Private)!.SetValue(target, value);

    static void Lifetimes(string? token, string? refresh)
    {
        Environment.SetEnvironmentVariable("CALLEVIO_TOKEN_LIFETIME_SECONDS", token);
        Environment.SetEnvironmentVariable("CALLEVIO_REFRESH_LIFETIME_SECONDS", refresh);
    }

    /// <summary>
    /// Port 0 lets the OS choose a free loopback port; the listener is stopped at once so the
    /// server can bind it.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }
}
