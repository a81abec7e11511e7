// Stand-in for the CalleVio web service, for local runs and tests of the desktop client (not the real service).
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using CalleVio.StandIn;

// ---- Options: --data DIR, --share-cap N, --update-required (the rest, e.g. --urls, goes to the host) ----

string dataDir = Environment.GetEnvironmentVariable("CALLEVIO_SERVER_DATA") is { Length: > 0 } envData
    ? envData : Path.Combine(Path.GetTempPath(), "callevio-server");
int shareCap = int.TryParse(Environment.GetEnvironmentVariable("CALLEVIO_SHARE_CAP"), out var envCap) ? envCap : 25;
bool updateRequired = Environment.GetEnvironmentVariable("CALLEVIO_UPDATE_REQUIRED") is "1" or "true";
var hostArgs = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    string arg = args[i], name = arg.Split('=')[0];
    string? inline = arg.Contains('=') ? arg[(arg.IndexOf('=') + 1)..] : null;
    if (name == "--data") dataDir = inline ?? args[++i];
    else if (name == "--share-cap") shareCap = int.Parse(inline ?? args[++i]);
    else if (name == "--update-required") updateRequired = inline is null or "1" or "true";
    else hostArgs.Add(arg);
}
var signKey = Encoding.UTF8.GetBytes(Environment.GetEnvironmentVariable("CALLEVIO_SIGNIN_KEY") is { Length: > 0 } k
    ? k : "callevio-sign-in-stand-in");
const int QuizWriteSeconds = 5;

var builder = WebApplication.CreateBuilder(hostArgs.ToArray());
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 3L << 30); // videos up to 2 GB
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var db = new Db(dataDir, Path.Combine(AppContext.BaseDirectory, "people.json"));
Console.WriteLine($"CalleVio stand-in: data {db.Folder}, share cap {shareCap}{(updateRequired ? ", answering update_required" : "")}");

// ---- Request log, error catch-all, and the bearer-token gate for /api ----

app.Use(async (ctx, next) =>
{
    var clock = Stopwatch.StartNew();
    try { await next(); }
    catch (Exception e) when (!ctx.Response.HasStarted)
    {
        Console.Error.WriteLine(e);
        ctx.Response.Clear();
        await Problem(500, "Server error", e.Message).ExecuteAsync(ctx);
    }
    var who = ctx.Items["caller"] is Caller c ? " " + c.Email : "";
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode} ({clock.ElapsedMilliseconds} ms){who}");
});

app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path;
    if (!path.StartsWithSegments("/api") || path.StartsWithSegments("/api/support/desktop-auth")) { await next(); return; }
    if (updateRequired)
    {
        await Problem(401, "Update required", "This version of CalleVio is out of date. Install the update to keep sharing.",
            "update_required").ExecuteAsync(ctx);
        return;
    }
    var caller = Tokens.Read(ctx.Request.Headers.Authorization.ToString(), signKey, out var why);
    if (caller is null)
    {
        ctx.Response.Headers.WWWAuthenticate = "Bearer";
        await Problem(401, "Unauthorized", why).ExecuteAsync(ctx);
        return;
    }
    ctx.Items["caller"] = caller;
    await next();
});

// ---- Blobs: the upload URLs the client PUTs to, and where pages/thumbnails read from ----

app.MapPut("/blobs/{name}", async (HttpContext ctx, string name) =>
{
    Blob? blob;
    lock (db.Gate) blob = db.State.Blobs.GetValueOrDefault(name);
    if (blob is null) return Problem(404, "Unknown blob", $"No upload URL was issued for \"{name}\".");
    var path = db.BlobPath(name);
    await using (var file = File.Create(path + ".part"))
        await ctx.Request.Body.CopyToAsync(file);
    File.Move(path + ".part", path, overwrite: true);
    lock (db.Gate)
    {
        if (!string.IsNullOrWhiteSpace(ctx.Request.ContentType)) blob.ContentType = ctx.Request.ContentType;
        blob.Size = new FileInfo(path).Length;
        blob.Uploaded = true;
        blob.UploadedAt = DateTime.UtcNow;
        db.Save();
    }
    return Results.StatusCode(201);
});

app.MapGet("/blobs/{name}", (string name) =>
{
    Blob? blob;
    lock (db.Gate) blob = db.State.Blobs.GetValueOrDefault(name);
    return blob is { Uploaded: true } && File.Exists(db.BlobPath(name))
        ? Results.File(db.BlobPath(name), blob.ContentType, enableRangeProcessing: true)
        : Results.NotFound();
});

// ---- Recordings ----

var api = app.MapGroup("/api");

api.MapPost("/recordings/upload-url", (HttpContext ctx, ContentTypeBody body) =>
{
    lock (db.Gate)
    {
        var name = db.IssueBlob(Me(ctx).Email, body.ContentType);
        db.Save();
        return Results.Ok(new UploadTicket(BlobUrl(ctx, name), name));
    }
});

api.MapPost("/recordings/reserve-link", (HttpContext ctx, ReserveBody body) =>
{
    var me = Me(ctx);
    lock (db.Gate)
    {
        if (db.SharesHeld(me.Email) >= shareCap) return PlanLimit();
        var contentType = string.IsNullOrWhiteSpace(body.ContentType) ? "application/octet-stream" : body.ContentType.Trim();
        var link = new Link
        {
            Slug = db.NewSlug(), Owner = me.Email, OwnerName = me.Name, Title = CleanTitle(body.Title),
            TitleIsDefault = body.TitleIsDefault, ContentType = contentType, CreatedAt = DateTime.UtcNow,
            BlobName = db.IssueBlob(me.Email, contentType),
        };
        db.State.Links.Add(link);
        db.Save();
        return Results.Ok(new ReservedLink(link.Slug, ShareUrl(ctx, link.Slug), link.BlobName, BlobUrl(ctx, link.BlobName)));
    }
});

api.MapPost("/recordings/to-gif", async (HttpContext ctx, BlobBody body) =>
{
    var me = Me(ctx);
    string gifName;
    lock (db.Gate)
    {
        var source = body.BlobName is null ? null : db.State.Blobs.GetValueOrDefault(body.BlobName);
        if (source is not { Uploaded: true } || source.Owner != me.Email)
            return Problem(400, "Nothing to convert", $"No uploaded file named \"{body.BlobName}\".");
        if (!source.ContentType.StartsWith("video/")) return Problem(400, "Not a video", "Only an uploaded video can become a GIF.");
        gifName = db.IssueBlob(me.Email, "image/gif");
        db.Save();
    }
    var gifPath = db.BlobPath(gifName);
    var failure = await Media.ToGifAsync(db.BlobPath(body.BlobName!), gifPath + ".tmp.gif");
    if (failure is not null) return Problem(422, "Couldn't make the GIF", failure);
    File.Move(gifPath + ".tmp.gif", gifPath, overwrite: true);
    lock (db.Gate)
    {
        var gif = db.State.Blobs[gifName];
        (gif.Uploaded, gif.UploadedAt, gif.Size) = (true, DateTime.UtcNow, new FileInfo(gifPath).Length);
        db.Save();
    }
    return Results.Ok(new { blobName = gifName });
});

api.MapPost("/recordings/share-link", async (HttpContext ctx, ShareBody body) =>
{
    var me = Me(ctx);
    Blob? blob;
    lock (db.Gate) blob = body.BlobName is null ? null : db.State.Blobs.GetValueOrDefault(body.BlobName);
    if (blob is not { Uploaded: true } || blob.Owner != me.Email)
        return Problem(400, "Upload missing", $"No uploaded file named \"{body.BlobName}\". Upload it before creating the link.");
    bool isVideo = blob.ContentType.StartsWith("video/");
    int? duration = isVideo ? await Media.DurationSecondsAsync(db.BlobPath(body.BlobName!)) : null;
    lock (db.Gate)
    {
        var link = body.Slug is null ? null : db.FindLink(me, body.Slug);
        if (body.Slug is not null && link is null) return Problem(404, "Unknown link", $"No link \"{body.Slug}\" is reserved for you.");
        if (db.SharesHeld(me.Email, except: link?.Slug) >= shareCap) return PlanLimit();
        var poster = body.PosterBlobName is null ? null : db.State.Blobs.GetValueOrDefault(body.PosterBlobName);
        if (body.PosterBlobName is not null && (poster is not { Uploaded: true } || poster.Owner != me.Email))
            return Problem(400, "Poster missing", $"No uploaded poster named \"{body.PosterBlobName}\".");
        Audience? audience = null;
        if (body.Viewers is { } viewers && !TryBuildAudience(viewers, isVideo, out audience, out var refusal)) return refusal;

        if (link is null)
        {
            link = new Link { Slug = db.NewSlug(), Owner = me.Email, CreatedAt = DateTime.UtcNow };
            db.State.Links.Add(link);
        }
        link.OwnerName = me.Name;
        link.Status = "shared";
        link.SharedAt = DateTime.UtcNow;
        link.Title = CleanTitle(body.Title ?? link.Title);
        link.TitleIsDefault = body.TitleIsDefault;
        link.BlobName = body.BlobName!;
        link.ContentType = blob.ContentType;
        link.SizeBytes = blob.Size;
        link.DurationSeconds = duration;
        link.PosterBlobName = body.PosterBlobName ?? link.PosterBlobName;
        link.NotifyOnStart = body.NotifyOnStart;
        if (audience is not null) Assign(link, audience);
        db.Save();
        return Results.Ok(ToShareLink(ctx, link));
    }
});

api.MapGet("/recordings/links", (HttpContext ctx) =>
{
    var me = Me(ctx);
    lock (db.Gate)
        return Results.Ok(db.State.Links.Where(l => l.Owner == me.Email && l.Status == "shared")
            .OrderByDescending(l => l.CreatedAt).Select(l => ToLibraryItem(ctx, l)).ToList());
});

api.MapPatch("/recordings/links/{slug}/folder", (HttpContext ctx, string slug, MoveBody body) =>
{
    var me = Me(ctx);
    lock (db.Gate)
    {
        var link = db.FindLink(me, slug);
        if (link is not { Status: "shared" }) return Problem(404, "Unknown link", $"You have no link \"{slug}\".");
        if (body.FolderId is int id && !db.State.Folders.Any(f => f.Id == id && f.Owner == me.Email))
            return Problem(404, "Unknown folder", $"You have no folder {id}.");
        link.FolderId = body.FolderId;
        db.Save();
        return Results.NoContent();
    }
});

api.MapPost("/recordings/links/{slug}/viewers", (HttpContext ctx, string slug, ViewersBody body) =>
{
    var me = Me(ctx);
    lock (db.Gate)
    {
        var link = db.FindLink(me, slug);
        if (link is not { Status: "shared" }) return Problem(404, "Unknown link", $"You have no link \"{slug}\".");
        if (!TryBuildAudience(body, link.IsVideo, out var audience, out var refusal)) return refusal;
        link.NotifyOnStart = body.NotifyOnStart;
        Assign(link, audience!);
        db.Save();
        return Results.Ok(ToShareLink(ctx, link));
    }
});

// ---- Quiz ----

api.MapGet("/videos/{id:int}/quiz", (HttpContext ctx, int id) =>
{
    lock (db.Gate)
    {
        var video = db.State.Links.FirstOrDefault(l => l.VideoId == id && l.Owner == Me(ctx).Email);
        if (video is null) return Problem(404, "Unknown video", $"You have no video {id}.");
        video.Quiz ??= NewQuiz(video.Audience?.QuestionCount ?? 5);
        WriteQuizIfDue(video, force: false);
        db.Save();
        return Results.Ok(QuizView(video));
    }
});

api.MapPost("/videos/{id:int}/quiz", (HttpContext ctx, int id, ConfirmBody body) =>
{
    lock (db.Gate)
    {
        var video = db.State.Links.FirstOrDefault(l => l.VideoId == id && l.Owner == Me(ctx).Email);
        if (video is null) return Problem(404, "Unknown video", $"You have no video {id}.");
        foreach (var c in body.Custom ?? [])
            if (string.IsNullOrWhiteSpace(c.Text) || c.Options is not { Count: >= 2 } || c.Options.Any(string.IsNullOrWhiteSpace)
                || c.CorrectIndex < 0 || c.CorrectIndex >= c.Options.Count)
                return Problem(400, "Incomplete question", "Each question of your own needs text, at least two answers, and one marked correct.");
        var quiz = video.Quiz ??= NewQuiz(video.Audience?.QuestionCount ?? 5);
        WriteQuizIfDue(video, force: true); // confirming early: the stand-in finishes writing at once
        bool recommended = body.UseRecommended || body.AutoConfirm;
        var kept = quiz.Questions
            .Where(q => !q.IsCustom || body.IncludedIds?.Contains(q.Id) == true)
            .Select(q => q with { Included = q.IsCustom || (recommended ? q.Recommended : body.IncludedIds?.Contains(q.Id) == true) })
            .ToList();
        int nextId = kept.Select(q => q.Id).DefaultIfEmpty(0).Max() + 1;
        kept.AddRange((body.Custom ?? []).Select((c, i) =>
            new QuizQuestion(nextId + i, c.Text!.Trim(), c.Options!.Select(o => o.Trim()).ToList(), c.CorrectIndex, true, false, true)));
        if (!kept.Any(q => q.Included))
            return Problem(400, "No questions picked", "Pick at least one question or add one of your own.");
        quiz.Questions = kept;
        quiz.Status = "confirmed";
        quiz.ConfirmedAt = DateTime.UtcNow;
        quiz.Summary = $"{kept.Count(q => q.Included)} questions confirmed for \"{video.Title}\".";
        db.Save();
        return Results.Ok(QuizView(video));
    }
});

// ---- People, groups, folders ----

api.MapGet("/users/search", (string? q) =>
{
    q = (q ?? "").Trim();
    return Results.Ok(db.People.People
        .Where(p => p.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) || p.Email.Contains(q, StringComparison.OrdinalIgnoreCase))
        .OrderBy(p => p.DisplayName).Take(20).ToList());
});

api.MapGet("/groups", () => Results.Ok(db.People.Groups.Select(g => new { g.Id, g.Name, g.IsExclusionList }).ToList()));

api.MapGet("/folders", (HttpContext ctx) =>
{
    var me = Me(ctx);
    lock (db.Gate)
        return Results.Ok(db.State.Folders.Where(f => f.Owner == me.Email).OrderBy(f => f.SortOrder)
            .Select(f => ToFolder(f)).ToList());
});

api.MapPost("/folders", (HttpContext ctx, FolderBody body) =>
{
    var me = Me(ctx);
    var name = (body.Name ?? "").Trim();
    if (name.Length is 0 or > 100) return Problem(400, "Folder name needed", "Give the folder a name of 1 to 100 characters.");
    lock (db.Gate)
    {
        var mine = db.State.Folders.Where(f => f.Owner == me.Email).ToList();
        if (mine.Any(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return Problem(409, "Folder exists", $"You already have a folder named \"{name}\".");
        var folder = new Folder
        {
            Id = db.State.NextFolderId++, Owner = me.Email, Name = name, CreatedAt = DateTime.UtcNow,
            SortOrder = mine.Select(f => f.SortOrder).DefaultIfEmpty(0).Max() + 1,
        };
        db.State.Folders.Add(folder);
        db.Save();
        return Results.Ok(ToFolder(folder));
    }
});

// ---- Support telemetry: appended as JSON lines for a checker to read ----

api.MapPost("/support/desktop-logs", (HttpContext ctx, JsonElement body) =>
{
    db.AppendLine("desktop-logs.jsonl", new { receivedAt = DateTime.UtcNow, user = Me(ctx).Email, body });
    return Results.NoContent();
});

api.MapPost("/support/desktop-auth", (HttpContext ctx, JsonElement body) =>
{
    db.AppendLine("desktop-auth.jsonl", new { receivedAt = DateTime.UtcNow, remote = ctx.Connection.RemoteIpAddress?.ToString(), body });
    return Results.NoContent();
});

// ---- Share page and checker view ----

app.MapGet("/s/{slug}", (string slug) =>
{
    Link? link;
    lock (db.Gate) link = db.State.Links.FirstOrDefault(l => l.Slug == slug);
    if (link is null) return Page(404, "Link not found", "<p>This CalleVio link doesn't exist.</p>");
    var title = WebUtility.HtmlEncode(link.Title);
    if (link.Status != "shared")
        return Page(200, title, "<p>This capture is still uploading. The page refreshes on its own.</p>", refresh: true);
    var src = "/blobs/" + link.BlobName;
    var media = link.IsVideo
        ? $"<video controls playsinline src=\"{src}\"{(link.PosterBlobName is null ? "" : $" poster=\"/blobs/{link.PosterBlobName}\"")}></video>"
        : $"<img src=\"{src}\" alt=\"{title}\">";
    var meta = $"Shared by {WebUtility.HtmlEncode(link.OwnerName)} on {QuizWriter.Day(link.CreatedAt.ToLocalTime())}"
        + (link.DurationSeconds is int d ? $" · {QuizWriter.Clock(d)}" : "") + $" · {QuizWriter.Size(link.SizeBytes)}";
    return Page(200, title, $"{media}<p class=\"meta\">{meta}</p>");
});

app.MapGet("/_store", () => Results.Text(db.Dump(), "application/json"));

app.Run();

// ---- Helpers ----

static IResult Problem(int status, string title, string detail, string? code = null) =>
    Results.Problem(detail: detail, statusCode: status, title: title,
        extensions: code is null ? null : new Dictionary<string, object?> { ["code"] = code });

IResult PlanLimit() => Problem(402, "Plan limit reached", $"Your plan allows {shareCap} shares. Upgrade to share more.", "plan_limit");

static Caller Me(HttpContext ctx) => (Caller)ctx.Items["caller"]!;
static string Origin(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";
static string BlobUrl(HttpContext ctx, string blob) => $"{Origin(ctx)}/blobs/{blob}";
static string ShareUrl(HttpContext ctx, string slug) => $"{Origin(ctx)}/s/{slug}";
static string CleanTitle(string? title) => string.IsNullOrWhiteSpace(title) ? "Untitled" : title.Trim();

ShareLink ToShareLink(HttpContext ctx, Link link) =>
    new(link.Slug, ShareUrl(ctx, link.Slug), link.VideoId, link.Audience?.AssignmentCount ?? 0);

LibraryItem ToLibraryItem(HttpContext ctx, Link l)
{
    var blobUrl = BlobUrl(ctx, l.BlobName);
    var thumb = l.IsVideo ? (l.PosterBlobName is null ? null : BlobUrl(ctx, l.PosterBlobName)) : blobUrl;
    var kind = l.IsVideo ? "video" : l.ItemType == "gif" ? "gif" : "screenshot";
    var keywords = string.Join(", ", QuizWriter.Keywords(l.Title).Append(kind).Distinct());
    return new LibraryItem(l.Slug, l.Title, l.ItemType, l.SizeBytes, l.CreatedAt, ShareUrl(ctx, l.Slug), thumb, blobUrl,
        null, null, false, l.VideoId, l.Audience?.AssignmentCount ?? 0, keywords, l.DurationSeconds, l.FolderId);
}

VideoFolder ToFolder(Folder f) =>
    new(f.Id, f.Name, f.SortOrder, db.State.Links.Count(l => l.Owner == f.Owner && l.Status == "shared" && l.FolderId == f.Id));

// Checks the picked people, groups and emails against the directory and counts who is reached.
bool TryBuildAudience(ViewersBody v, bool isVideo, out Audience? audience, out IResult refusal)
{
    audience = null;
    refusal = Results.Empty;
    if (!isVideo) { refusal = Problem(400, "Not a video", "Only videos can be sent to viewers."); return false; }
    var people = db.People.People;
    var userIds = (v.IndividualUserIds ?? []).Distinct().ToList();
    var groupIds = (v.GroupIds ?? []).Distinct().ToList();
    var emails = (v.CustomerEmails ?? []).Select(e => e.Trim()).Where(e => e.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    if (userIds.Where(id => people.All(p => p.Id != id)).Select(id => (Guid?)id).FirstOrDefault() is Guid badUser)
    { refusal = Problem(400, "Unknown person", $"Nobody in the directory has id {badUser}."); return false; }
    var groups = groupIds.Select(id => db.People.Groups.FirstOrDefault(g => g.Id == id)).ToList();
    if (groups.Contains(null))
    { refusal = Problem(400, "Unknown group", "One of the picked groups doesn't exist."); return false; }
    if (emails.FirstOrDefault(e => !MailAddress.TryCreate(e, out _)) is string badEmail)
    { refusal = Problem(400, "Bad email", $"\"{badEmail}\" is not an email address."); return false; }

    var reached = new HashSet<Guid>(userIds);
    foreach (var g in groups.Where(g => !g!.IsExclusionList)) reached.UnionWith(g!.MemberIds);
    var outside = new List<string>();
    foreach (var e in emails)
    {
        if (people.FirstOrDefault(p => p.Email.Equals(e, StringComparison.OrdinalIgnoreCase)) is { } p) reached.Add(p.Id);
        else outside.Add(e);
    }
    // Exclusion lists (the picker hides them) leave their members out of every assignment, picked or not.
    foreach (var g in db.People.Groups.Where(g => g.IsExclusionList)) reached.ExceptWith(g.MemberIds);
    audience = new Audience
    {
        IndividualUserIds = userIds, GroupIds = groupIds, CustomerEmails = emails, AskSeenProof = v.AskSeenProof,
        AskQuiz = v.AskQuiz, QuestionCount = Math.Clamp(v.QuestionCount ?? 5, 1, 10), NotifyOnStart = v.NotifyOnStart,
        AssignmentCount = reached.Count + outside.Count, AssignedAt = DateTime.UtcNow,
    };
    return true;
}

// A video gets its VideoId when first sent to viewers; asking for a quiz starts writing one.
void Assign(Link link, Audience audience)
{
    link.Audience = audience;
    link.VideoId ??= db.State.NextVideoId++;
    if (audience.AskQuiz && link.Quiz is not { Status: "confirmed" })
        link.Quiz = NewQuiz(audience.QuestionCount);
}

static Quiz NewQuiz(int count) => new() { Status = "pending", RequestedAt = DateTime.UtcNow, QuestionCount = count };

void WriteQuizIfDue(Link video, bool force)
{
    var quiz = video.Quiz!;
    if (quiz.Status != "pending" || (!force && DateTime.UtcNow - quiz.RequestedAt < TimeSpan.FromSeconds(QuizWriteSeconds))) return;
    quiz.Questions = QuizWriter.Write(video, db, quiz.QuestionCount);
    quiz.Status = "ready";
    quiz.Summary = $"Wrote {quiz.Questions.Count} questions about \"{video.Title}\" ({QuizWriter.Kind(video.ContentType)}"
        + (video.DurationSeconds is int d ? $", {QuizWriter.Clock(d)} long" : "") + $", recorded {QuizWriter.Day(video.CreatedAt.ToLocalTime())}).";
}

static QuizStatus QuizView(Link video)
{
    var quiz = video.Quiz!;
    return quiz.Status switch
    {
        "pending" => new QuizStatus("pending", $"Writing {quiz.QuestionCount} questions about \"{video.Title}\"…", quiz.QuestionCount, []),
        "confirmed" => new QuizStatus("confirmed", quiz.Summary, quiz.Questions.Count(q => q.Included), quiz.Questions.Where(q => q.Included).ToList()),
        _ => new QuizStatus(quiz.Status, quiz.Summary, quiz.Questions.Count, quiz.Questions),
    };
}

static IResult Page(int status, string title, string body, bool refresh = false) => Results.Content(
    $$"""
    <!doctype html>
    <html><head><meta charset="utf-8"><title>{{title}} · CalleVio</title>{{(refresh ? "<meta http-equiv=\"refresh\" content=\"5\">" : "")}}
    <style>body{font-family:system-ui,sans-serif;background:#18181a;color:#eee;margin:0;padding:2rem;text-align:center}
    video,img{max-width:min(100%,1100px);max-height:75vh;border-radius:8px}.meta{opacity:.6}</style></head>
    <body><h1>{{title}}</h1>{{body}}</body></html>
    """, "text/html; charset=utf-8", Encoding.UTF8, status);
