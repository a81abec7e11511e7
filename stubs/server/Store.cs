// What the stand-in holds (state.json + blob files), its token check, ffmpeg helpers and quiz writer.
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalleVio.StandIn;

// ---- Shapes the desktop client reads (camelCase on the wire) -----------------------------------

record UploadTicket(string UploadUrl, string BlobName);
record ReservedLink(string Slug, string Url, string BlobName, string UploadUrl);
record ShareLink(string Slug, string Url, int? VideoId, int AssignmentCount);
record VideoFolder(int Id, string Name, int SortOrder, int ItemCount);
record LibraryItem(string Slug, string Title, string ItemType, long SizeBytes, DateTime CreatedAt, string Url,
    string? ThumbUrl, string? MediaUrl, DateTime? ExpiresAt, DateTime? RevokedAt, bool HasPassword, int? VideoId,
    int AssignmentCount, string? Keywords, int? DurationSeconds, int? FolderId);
record QuizQuestion(int Id, string Text, List<string> Options, int CorrectIndex, bool Included, bool Recommended, bool IsCustom);
record QuizStatus(string Status, string Summary, int QuestionCount, List<QuizQuestion> Questions);

// ---- Request bodies -------------------------------------------------------------------------------

record ContentTypeBody(string? ContentType);
record ReserveBody(string? ContentType, string? Title, bool TitleIsDefault);
record BlobBody(string? BlobName);
record ViewersBody(List<Guid>? GroupIds, List<Guid>? IndividualUserIds, List<string>? CustomerEmails,
    bool AskSeenProof, bool AskQuiz, int? QuestionCount, bool NotifyOnStart);
record ShareBody(string? BlobName, string? Title, string? PosterBlobName, bool TitleIsDefault, string? Slug,
    List<Guid>? GroupIds, List<Guid>? IndividualUserIds, List<string>? CustomerEmails,
    bool AskSeenProof, bool AskQuiz, int? QuestionCount, bool NotifyOnStart)
{
    // The client leaves all three lists out on a resend, meaning "keep the stored audience".
    public ViewersBody? Viewers => GroupIds is null && IndividualUserIds is null && CustomerEmails is null ? null
        : new(GroupIds, IndividualUserIds, CustomerEmails, AskSeenProof, AskQuiz, QuestionCount, NotifyOnStart);
}
record FolderBody(string? Name);
record MoveBody(int? FolderId);
record CustomQuestion(string? Text, List<string>? Options, int CorrectIndex);
record ConfirmBody(List<int>? IncludedIds, List<CustomQuestion>? Custom, bool UseRecommended, bool AutoConfirm);

// ---- People directory (people.json, shipped next to the program) ---------------------------------

record Person(Guid Id, string DisplayName, string Email);
record Group(Guid Id, string Name, bool IsExclusionList, List<Guid> MemberIds);
record PeopleFile(List<Person> People, List<Group> Groups);

record Caller(string Email, string Name);

// ---- Stored state ------------------------------------------------------------------------------------

sealed class State
{
    public int NextVideoId { get; set; } = 1;
    public int NextFolderId { get; set; } = 1;
    public Dictionary<string, Blob> Blobs { get; set; } = new();
    public List<Link> Links { get; set; } = new();
    public List<Folder> Folders { get; set; } = new();
}

sealed class Blob
{
    public string Owner { get; set; } = "";
    public string ContentType { get; set; } = "application/octet-stream";
    public long Size { get; set; }
    public bool Uploaded { get; set; }
    public DateTime IssuedAt { get; set; }
    public DateTime? UploadedAt { get; set; }
}

sealed class Link
{
    public string Slug { get; set; } = "";
    public string Owner { get; set; } = "";
    public string OwnerName { get; set; } = "";
    /// <summary>"reserved" until share-link completes it, then "shared".</summary>
    public string Status { get; set; } = "reserved";
    public string Title { get; set; } = "";
    public bool TitleIsDefault { get; set; }
    public string ContentType { get; set; } = "";
    public string BlobName { get; set; } = "";
    public string? PosterBlobName { get; set; }
    public long SizeBytes { get; set; }
    public int? DurationSeconds { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? SharedAt { get; set; }
    public int? FolderId { get; set; }
    public int? VideoId { get; set; }
    public bool NotifyOnStart { get; set; }
    public Audience? Audience { get; set; }
    public Quiz? Quiz { get; set; }

    public bool IsVideo => ContentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase);
    public string ItemType => IsVideo ? "video" : ContentType.StartsWith("image/gif", StringComparison.OrdinalIgnoreCase) ? "gif" : "image";
}

sealed class Audience
{
    public List<Guid> IndividualUserIds { get; set; } = new();
    public List<Guid> GroupIds { get; set; } = new();
    public List<string> CustomerEmails { get; set; } = new();
    public bool AskSeenProof { get; set; }
    public bool AskQuiz { get; set; }
    public int QuestionCount { get; set; } = 5;
    public bool NotifyOnStart { get; set; }
    /// <summary>Distinct people reached: users picked, group members, outside emails; minus exclusion lists.</summary>
    public int AssignmentCount { get; set; }
    public DateTime AssignedAt { get; set; }
}

sealed class Quiz
{
    public string Status { get; set; } = "pending"; // pending → ready → confirmed
    public DateTime RequestedAt { get; set; }
    public int QuestionCount { get; set; } = 5;
    public string Summary { get; set; } = "";
    public List<QuizQuestion> Questions { get; set; } = new();
    public DateTime? ConfirmedAt { get; set; }
}

sealed class Folder
{
    public int Id { get; set; }
    public string Owner { get; set; } = "";
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>The data folder: state.json, blobs/, support JSON-lines files. Callers lock <see cref="Gate"/>.</summary>
sealed class Db
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    static readonly JsonSerializerOptions JsonLine = new(JsonSerializerDefaults.Web);
    const string SlugAlphabet = "abcdefghjkmnpqrstuvwxyz23456789";

    public readonly object Gate = new();
    public readonly string Folder;
    public readonly State State;
    public readonly PeopleFile People;
    readonly string statePath;

    public Db(string folder, string peoplePath)
    {
        Folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(Path.Combine(Folder, "blobs"));
        statePath = Path.Combine(Folder, "state.json");
        State = File.Exists(statePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(statePath), Json)! : new State();
        People = JsonSerializer.Deserialize<PeopleFile>(File.ReadAllText(peoplePath), Json)!;
    }

    public void Save()
    {
        var temp = statePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(State, Json));
        File.Move(temp, statePath, overwrite: true);
    }

    public string Dump() { lock (Gate) return JsonSerializer.Serialize(State, Json); }

    public void AppendLine(string file, object entry)
    {
        lock (Gate) File.AppendAllText(Path.Combine(Folder, file), JsonSerializer.Serialize(entry, JsonLine) + "\n");
    }

    public string BlobPath(string name) => Path.Combine(Folder, "blobs", name);

    /// <summary>Hands out a fresh blob name; only issued names can be PUT.</summary>
    public string IssueBlob(string owner, string? contentType)
    {
        contentType = string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType.Trim();
        var name = Guid.NewGuid().ToString("N") + "." + Extension(contentType);
        State.Blobs[name] = new Blob { Owner = owner, ContentType = contentType, IssuedAt = DateTime.UtcNow };
        return name;
    }

    public string NewSlug()
    {
        while (true)
        {
            var slug = string.Concat(Enumerable.Range(0, 10).Select(_ => SlugAlphabet[RandomNumberGenerator.GetInt32(SlugAlphabet.Length)]));
            if (!State.Links.Any(l => l.Slug == slug)) return slug;
        }
    }

    public Link? FindLink(Caller me, string slug) => State.Links.FirstOrDefault(l => l.Slug == slug && l.Owner == me.Email);

    public int SharesHeld(string owner, string? except = null) =>
        State.Links.Count(l => l.Owner == owner && l.Status == "shared" && l.Slug != except);

    static string Extension(string contentType) => contentType.Split(';')[0].ToLowerInvariant() switch
    {
        "image/png" => "png", "image/jpeg" => "jpg", "image/gif" => "gif", "image/webp" => "webp",
        "video/mp4" => "mp4", "video/webm" => "webm", "video/quicktime" => "mov", _ => "bin",
    };
}

/// <summary>cv1.&lt;payloadB64url&gt;.&lt;sigB64url&gt;, sig = HMAC-SHA256(key, ASCII "cv1.&lt;payloadB64url&gt;").</summary>
static class Tokens
{
    public static Caller? Read(string header, byte[] key, out string why)
    {
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) { why = "Sign in first: no bearer token was sent."; return null; }
        var parts = header[7..].Trim().Split('.');
        if (parts.Length != 3 || parts[0] != "cv1") { why = "The token is not a CalleVio sign-in token."; return null; }
        try
        {
            var expected = HMACSHA256.HashData(key, Encoding.ASCII.GetBytes("cv1." + parts[1]));
            if (!CryptographicOperations.FixedTimeEquals(FromB64Url(parts[2]), expected)) { why = "The token signature doesn't match."; return null; }
            using var doc = JsonDocument.Parse(FromB64Url(parts[1]));
            var root = doc.RootElement;
            var sub = root.GetProperty("sub").GetString();
            if (string.IsNullOrWhiteSpace(sub)) { why = "The token names no user."; return null; }
            if (root.GetProperty("exp").GetDouble() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) { why = "The token has expired. Sign in again."; return null; }
            var name = root.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : sub;
            why = "";
            return new Caller(sub.Trim().ToLowerInvariant(), name);
        }
        catch (Exception e) when (e is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            why = "The token can't be read.";
            return null;
        }
    }

    static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
}

/// <summary>Debian's ffmpeg/ffprobe, run as child processes.</summary>
static class Media
{
    public static async Task<int?> DurationSecondsAsync(string path)
    {
        var (code, output, _) = await RunAsync("ffprobe", TimeSpan.FromSeconds(30),
            "-v", "error", "-show_entries", "format=duration", "-of", "default=noprint_wrappers=1:nokey=1", path);
        return code == 0 && double.TryParse(output.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0
            ? Math.Max(1, (int)Math.Round(s)) : null;
    }

    /// <summary>Two-pass palette GIF, 10 fps, at most 480 px wide. Returns null or ffmpeg's complaint.</summary>
    public static async Task<string?> ToGifAsync(string input, string output)
    {
        var (code, _, error) = await RunAsync("ffmpeg", TimeSpan.FromMinutes(10), "-v", "error", "-y", "-i", input,
            "-vf", "fps=10,scale='min(480,iw)':-1:flags=lanczos,split[a][b];[a]palettegen[p];[b][p]paletteuse",
            "-loop", "0", output);
        return code == 0 && File.Exists(output) ? null : error.Trim().Split('\n').LastOrDefault() ?? "ffmpeg failed";
    }

    static async Task<(int Code, string Out, string Err)> RunAsync(string exe, TimeSpan timeout, params string[] args)
    {
        var start = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        try
        {
            using var process = Process.Start(start)!;
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            using var cancel = new CancellationTokenSource(timeout);
            try { await process.WaitForExitAsync(cancel.Token); }
            catch (OperationCanceledException) { process.Kill(entireProcessTree: true); return (-1, "", exe + " timed out"); }
            return (process.ExitCode, await stdout, await stderr);
        }
        catch (System.ComponentModel.Win32Exception e) { return (-1, "", exe + ": " + e.Message); }
    }
}

/// <summary>Writes plain multiple-choice questions from what the store knows about a video.</summary>
static class QuizWriter
{
    static readonly string[] Kinds = ["MP4 video", "WebM video", "Animated GIF", "PNG screenshot", "QuickTime movie"];
    static readonly HashSet<string> StopWords = ["the", "and", "for", "with", "from", "into", "this", "that", "our", "your"];
    static readonly string[] SpareWords = ["budget", "onboarding", "release", "invoice", "roadmap", "holiday", "printer"];

    public static List<QuizQuestion> Write(Link video, Db db, int count)
    {
        var random = new Random(video.VideoId ?? 0);
        var local = video.CreatedAt.ToLocalTime();
        var mine = db.State.Links.Where(l => l.Owner == video.Owner && l.Slug != video.Slug && l.Status == "shared").ToList();
        var folders = db.State.Folders.Where(f => f.Owner == video.Owner).ToList();
        var folder = folders.FirstOrDefault(f => f.Id == video.FolderId)?.Name ?? "No folder";
        var words = Keywords(video.Title);
        var drafts = new List<(string Text, string Right, IEnumerable<string> Wrong)>
        {
            ("What is this video called?", video.Title,
                mine.Select(l => l.Title).Concat(["Untitled recording", video.Title + " (first take)", "Weekly update"])),
        };
        if (video.DurationSeconds is int d)
            drafts.Add(("How long is the video?", Clock(d), new[] { d * 2, d + 30, Math.Max(1, d / 2), d + 90 }.Select(Clock)));
        drafts.Add(("On which day was it recorded?", Day(local), new[] { -1, 1, -7, -2 }.Select(k => Day(local.AddDays(k)))));
        drafts.Add(("Who shared this video?", video.OwnerName, db.People.People.Select(p => p.DisplayName).OrderBy(_ => random.Next())));
        drafts.Add(("Which library folder is it filed in?", folder, folders.Select(f => f.Name).Append("No folder")));
        drafts.Add(("Roughly how large is the video file?", Size(video.SizeBytes),
            new[] { 4.0, 0.25, 16, 0.0625, 64 }.Select(m => Size((long)(video.SizeBytes * m)))));
        drafts.Add(("What kind of file was shared?", Kind(video.ContentType), Kinds));
        if (words.Count > 0)
            drafts.Add(("Which of these words is in the title?", words[random.Next(words.Count)],
                mine.SelectMany(l => Keywords(l.Title)).Concat(SpareWords).Where(w => !words.Contains(w))));
        drafts.Add(("On which weekday was it recorded?", local.DayOfWeek.ToString(),
            Enum.GetNames<DayOfWeek>().OrderBy(_ => random.Next())));
        drafts.Add(("At what time of day was it recorded?", PartOfDay(local.Hour), ["Morning", "Afternoon", "Evening", "Night"]));
        if (video.Audience is { } a)
            drafts.Add(("How many people was it sent to?", a.AssignmentCount.ToString(),
                new[] { a.AssignmentCount + 1, a.AssignmentCount + 2, Math.Max(0, a.AssignmentCount - 1), a.AssignmentCount + 5 }.Select(n => n.ToString())));

        var questions = new List<QuizQuestion>();
        foreach (var (text, right, wrong) in drafts)
        {
            if (questions.Count == count) break;
            var options = wrong.Where(w => !string.IsNullOrWhiteSpace(w) && w != right).Distinct().Take(3).Append(right)
                .OrderBy(_ => random.Next()).ToList();
            if (options.Count < 2) continue;
            bool recommended = questions.Count < Math.Max(1, (count + 1) / 2);
            questions.Add(new QuizQuestion(questions.Count + 1, text, options, options.IndexOf(right), recommended, recommended, false));
        }
        return questions;
    }

    public static List<string> Keywords(string title) =>
        Regex.Split(title.ToLowerInvariant(), @"[^\p{L}\p{N}]+")
            .Where(w => w.Length >= 3 && !w.All(char.IsDigit) && !StopWords.Contains(w)).Distinct().ToList();

    public static string Clock(int s) => s < 3600 ? $"{s / 60}:{s % 60:D2}" : $"{s / 3600}:{s / 60 % 60:D2}:{s % 60:D2}";
    public static string Day(DateTime t) => t.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
    public static string Size(long b) => b >= 1 << 20 ? $"{b / 1048576.0:0.#} MB" : $"{Math.Max(1, b / 1024)} KB";
    static string PartOfDay(int hour) => hour switch { < 5 => "Night", < 12 => "Morning", < 17 => "Afternoon", < 22 => "Evening", _ => "Night" };

    public static string Kind(string contentType) => contentType.Split(';')[0].ToLowerInvariant() switch
    {
        "video/mp4" => "MP4 video", "video/webm" => "WebM video", "video/quicktime" => "QuickTime movie",
        "image/gif" => "Animated GIF", "image/png" => "PNG screenshot", var other => other,
    };
}
