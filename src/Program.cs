/*
 * Defines immutable records for viewer selections, quiz questions, quiz status and quiz drafts,
 * plus the entry point that starts the app. Main lets Velopack handle startup first, then runs a
 * bare region-share window when launched with --region-share. Otherwise it keeps one instance per
 * user through a pid file in the data folder: a second launch passes any protocol link on to the
 * running instance and exits. The first launch records its pid and start time, boots Avalonia,
 * runs the tray message loop and deletes the pid file once that loop returns.
 */
namespace CalleVio.Win;

/// <summary>
/// Who should watch and what they are asked, with the explicit constructor supplying defaults for
/// the flags and the question count.
/// </summary>
internal sealed record ViewerSelection
{
    public List<Guid> IndividualUserIds { get; init; }
    public List<Guid> GroupIds { get; init; }
    public List<string> CustomerEmails { get; init; }
    public bool AskSeenProof { get; init; }
    public bool AskQuiz { get; init; }
    public int QuestionCount { get; init; }
    public bool NotifyOnStart { get; init; }
    public ViewerSelection(List<Guid> IndividualUserIds, List<Guid> GroupIds, List<string> CustomerEmails, bool AskSeenProof = false, bool AskQuiz = false, int QuestionCount = 5, bool NotifyOnStart = false)
    {
        this.IndividualUserIds = IndividualUserIds;
        this.GroupIds = GroupIds;
        this.CustomerEmails = CustomerEmails;
        this.AskSeenProof = AskSeenProof;
        this.AskQuiz = AskQuiz;
        this.QuestionCount = QuestionCount;
        this.NotifyOnStart = NotifyOnStart;
    }
    /// <summary>
    /// True only when all three recipient lists are empty; the flags and QuestionCount play no
    /// part, and a null list would throw here.
    /// </summary>
    public bool IsEmpty => IndividualUserIds.Count == 0 && GroupIds.Count == 0 && CustomerEmails.Count == 0;
    public void Deconstruct(out List<Guid> IndividualUserIds, out List<Guid> GroupIds, out List<string> CustomerEmails, out bool AskSeenProof, out bool AskQuiz, out int QuestionCount, out bool NotifyOnStart)
    {
        IndividualUserIds = this.IndividualUserIds;
        GroupIds = this.GroupIds;
        CustomerEmails = this.CustomerEmails;
        AskSeenProof = this.AskSeenProof;
        AskQuiz = this.AskQuiz;
        QuestionCount = this.QuestionCount;
        NotifyOnStart = this.NotifyOnStart;
    }
}

/// <summary>
/// One quiz entry whose CorrectIndex points into Options; nothing here checks that the index lies
/// within the list.
/// </summary>
internal sealed record QuizQuestion
{
    public int Id { get; init; }
    public string Text { get; init; }
    public List<string> Options { get; init; }
    public int CorrectIndex { get; init; }
    public bool Included { get; init; }
    public bool Recommended { get; init; }
    public bool IsCustom { get; init; }
    public QuizQuestion(
        int Id,
        string Text,
        List<string> Options,
        int CorrectIndex,
        bool Included,
        bool Recommended,
        bool IsCustom)
    {
        this.Id = Id;
        this.Text = Text;
        this.Options = Options;
        this.CorrectIndex = CorrectIndex;
        this.Included = Included;
        this.Recommended = Recommended;
        this.IsCustom = IsCustom;
    }
    public void Deconstruct(
        out int Id,
        out string Text,
        out List<string> Options,
        out int CorrectIndex,
        out bool Included,
        out bool Recommended,
        out bool IsCustom)
    {
        Id = this.Id;
        Text = this.Text;
        Options = this.Options;
        CorrectIndex = this.CorrectIndex;
        Included = this.Included;
        Recommended = this.Recommended;
        IsCustom = this.IsCustom;
    }
}

/// <summary>
/// QuestionCount is stored apart from Questions, and nothing here keeps it equal to
/// Questions.Count.
/// </summary>
internal sealed record QuizStatus
{
    public string Status { get; init; }
    public string Summary { get; init; }
    public int QuestionCount { get; init; }
    public List<QuizQuestion> Questions { get; init; }
    public QuizStatus(string Status, string Summary, int QuestionCount, List<QuizQuestion> Questions)
    {
        this.Status = Status;
        this.Summary = Summary;
        this.QuestionCount = QuestionCount;
        this.Questions = Questions;
    }
    public void Deconstruct(out string Status, out string Summary, out int QuestionCount, out List<QuizQuestion> Questions)
    {
        Status = this.Status;
        Summary = this.Summary;
        QuestionCount = this.QuestionCount;
        Questions = this.Questions;
    }
}

/// <summary>
/// A question being composed, holding only text, options and the index of the right option.
/// </summary>
internal sealed record QuizDraft
{
    public string Text { get; init; }
    public List<string> Options { get; init; }
    public int CorrectIndex { get; init; }
    public QuizDraft(string Text, List<string> Options, int CorrectIndex)
    {
        this.Text = Text;
        this.Options = Options;
        this.CorrectIndex = CorrectIndex;
    }
    public void Deconstruct(out string Text, out List<string> Options, out int CorrectIndex)
    {
        Text = this.Text;
        Options = this.Options;
        CorrectIndex = this.CorrectIndex;
    }
}

internal static class Program
{
    /// <summary>"pid start-ticks" of the running instance; a launch that finds it alive is the second one.</summary>
    private static string InstancePath => Path.Combine(Config.DataFolder, "instance.pid");

    [STAThread]
    private static void Main()
    {
        // Runs before any window or instance check so Velopack can handle its install and update
        // launches first.
        Velopack.VelopackApp.Build().Run();
        // Region Share is its own process (see TrayContext.LaunchRegionShare): no tray, no single-instance rule.
        if (Environment.GetCommandLineArgs().Contains("--region-share"))
        {
            System.Windows.Forms.Application.Run(new RegionShareWindow());
            return;
        }
        if (AnotherInstanceRuns())
        {
            // One instance per user: a callevio:// link goes to the running one, which watches for it.
            if (ProtocolActivation.CommandLineUrl() is { } url) ProtocolActivation.HandOff(url);
            return;
        }
        using (var self = System.Diagnostics.Process.GetCurrentProcess())
        {
            // Creating the folder first lets the very first run write the pid file; it does
            // nothing when the folder exists.
            Directory.CreateDirectory(Config.DataFolder);
            // Stores UTC ticks, the same form AnotherInstanceRuns reads back, so both sides
            // compare like with like.
            File.WriteAllText(InstancePath, $"{self.Id} {self.StartTime.ToUniversalTime().Ticks}");
        }
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        Ui.AvaloniaBoot.Start();
        System.Windows.Forms.Application.Run(new TrayContext());
        // Only reached when the tray loop returns; a file left behind by a crash is still
        // harmless, because the start-time check rejects it.
        File.Delete(InstancePath);
    }

    /// <summary>
    /// Any failure counts as no other instance: a missing or malformed file, a pid with no live
    /// process, or a process whose start time cannot be read.
    /// </summary>
    private static bool AnotherInstanceRuns()
    {
        try
        {
            var parts = File.ReadAllText(InstancePath).Split(' ');
            using var other = System.Diagnostics.Process.GetProcessById(int.Parse(parts[0]));
            // The start time tells a live instance from an unrelated process that reused its id.
            return Math.Abs(other.StartTime.ToUniversalTime().Ticks - long.Parse(parts[1])) < TimeSpan.TicksPerSecond;
        }
        catch { return false; }
    }
}
