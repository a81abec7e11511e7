/*
 * Shows a window that checks one video's quiz status on the API every two seconds, lists the
 * generated questions as checkboxes once the status is no longer pending, lets the user add their
 * own multiple-choice questions, and sends the final selection back. RefreshAsync writes
 * `_status`, and both the buttons and the close handler read it to decide what to do. `_confirmed`
 * is set after any successful confirm, or when the server already reports one, so the close
 * handler does not send a second confirm. Opening starts the timer and refreshes at once. A final
 * status stops the timer, and closing an unconfirmed window sends AI's picks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Media;

namespace CalleVio.Win.Ui;

/// <summary>
/// Shows question-writing progress, then AI's pre-selected picks with every
/// question checkable and any of the uploader's own added (the Mac dialog's
/// sheet flow).
/// </summary>
internal sealed class QuizPickerWindow : Window
{
    private readonly ApiClient _api;
    private readonly int _videoId;
    private readonly TextBlock _message;
    private readonly ProgressBar _progress;
    private readonly StackPanel _list;
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Maps each question id to its checkbox. It is filled on the first refresh that returns picks,
    /// and ConfirmAsync reads the ticked ids from it.
    /// </summary>
    private readonly Dictionary<int, CheckBox> _checks = [];
    /// <summary>
    /// Questions the user wrote. They are sent alongside the ticked ids and cannot be removed once
    /// added.
    /// </summary>
    private readonly List<QuizDraft> _custom = [];
    private readonly StackPanel _customPanel;
    private readonly Button _useAi;
    private readonly Button _send;
    private readonly Button _addOwn;
    /// <summary>
    /// Starts as pending so that closing before the first refresh still triggers the auto-confirm
    /// in the Closed handler.
    /// </summary>
    private string _status = "pending";
    private bool _confirmed;

    public QuizPickerWindow(ApiClient api, int videoId)
    {
        _api = api;
        _videoId = videoId;
        VsUi.Dialog(this, Loc.T("Pick quiz questions"), resizable: true);
        CanResize = true;
        SizeToContent = SizeToContent.Manual;
        Width = 720;
        Height = 640;
        MinWidth = 560;
        MinHeight = 420;

        _message = VsTheme.Hint(Loc.T("Transcribing the video, then writing quiz questions. This usually takes a minute or two."));
        _message.MaxWidth = 680;
        _progress = new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 8) };
        _list = new StackPanel { Spacing = 8 };

        _customPanel = new StackPanel { Spacing = 6, IsVisible = false };
        var draftText = new TextBox { PlaceholderText = Loc.T("Question") };
        var optionBoxes = Enumerable.Range(0, 4)
            .Select(i => new TextBox { PlaceholderText = Loc.T("Choice {number}", ("number", (i + 1).ToString())) })
            .ToArray();
        var correct = new ComboBox
        {
            Width = 160
        };
        for (var i = 0; i < 4; i++)
            correct.Items.Add(Loc.T("Choice {number} is correct", ("number", (i + 1).ToString())));
        correct.SelectedIndex = 0; // first choice, matching the Mac add-question sheet
        _addOwn = VsUi.SecondaryButton(Loc.T("Add your own question"));
        _addOwn.IsVisible = false; // appears once the picks are ready (matches Mac)
        _addOwn.Click += (_, _) =>
        {
            _customPanel.IsVisible = true;
            _addOwn.IsVisible = false;
        };
        var addButton = VsUi.SecondaryButton(Loc.T("Add question"));
        addButton.Click += (_, _) =>
        {
            // Only non-blank choices are kept, so a question with Choice 1 and Choice 3 filled is
            // sent with two options.
            var options = optionBoxes.Select(i => (i.Text ?? "").Trim()).Where(s => s.Length > 0).ToList();
            var text = (draftText.Text ?? "").Trim();
            // Blank choices are dropped before the check, so the marked choice is counted among the
            // filled ones only: with Choice 1, 3 and 4 filled, "Choice 3 is correct" is index 1. A
            // blank choice marked correct is rejected.
            var marked = correct.SelectedIndex;
            var correctIndex = marked >= 0 && (optionBoxes[marked].Text ?? "").Trim().Length > 0
                ? optionBoxes.Take(marked).Count(b => (b.Text ?? "").Trim().Length > 0) : -1;
            // On rejection the typed fields are left as they are, so the user can correct them and
            // press again.
            if (text.Length == 0 || options.Count < 2 || correctIndex < 0)
            {
                _message.Text = Loc.T("Each question needs text, at least two choices, and a marked correct answer.");
                return;
            }
            _custom.Add(new QuizDraft(text, options, correctIndex));
            // A user's question appears only as a plain text line, not as a checkbox, so it is
            // always included.
            _list.Children.Add(new TextBlock { Text = Loc.T("Yours: {question}", ("question", text)) });
            draftText.Text = "";
            foreach (var box in optionBoxes) box.Text = "";
            _customPanel.IsVisible = false;
            _addOwn.IsVisible = true;
        };
        _customPanel.Children.Add(draftText);
        foreach (var box in optionBoxes)
            _customPanel.Children.Add(box);
        _customPanel.Children.Add(correct);
        _customPanel.Children.Add(new TextBlock
        {
            Text = Loc.T("The selected choice is the correct answer."),
            FontSize = 11,
            Foreground = Brushes.Gray,
        });
        _customPanel.Children.Add(addButton);

        _useAi = VsUi.SecondaryButton(Loc.T("Use AI's picks when ready"));
        _send = VsUi.PrimaryButton(Loc.T("Send quiz"));
        _send.IsVisible = false;
        // autoConfirm is true only while still pending. The user is accepting picks they have not
        // seen yet.
        // A failed quiz turns this into Done, which only closes.
        _useAi.Click += async (_, _) => { if (_status != "failed") await ConfirmAsync(useRecommended: true, autoConfirm: _status == "pending"); };
        // Sends exactly the ticked ids plus the user's questions, without asking for AI's
        // recommendation.
        _send.Click += async (_, _) => await ConfirmAsync(useRecommended: false, autoConfirm: false);

        // AI's picks live ON this screen (matching the Mac sheet). The picks
        // reveal as soon as status says so.
        var panel = new StackPanel
        {
            Width = 680,
            Children =
            {
                _message,
                _progress,
                new ScrollViewer { Content = _list, MinHeight = 280, MaxHeight = 420 },
                _addOwn,
                _customPanel,
                VsUi.ButtonRow(_useAi, _send),
            }
        };
        Content = new Border { Padding = new Thickness(20, 16), Child = panel };
        // Every tick fetches the status again. Once a final status stops the timer, ticks cease.
        _poll.Tick += async (_, _) => await RefreshAsync();
        // Refreshes right away on open instead of waiting for the first two-second tick.
        Opened += async (_, _) => { _poll.Start(); await RefreshAsync(); };
        Closed += async (_, _) =>
        {
            _poll.Stop();
            // Abandoned while waiting, or picks still unconfirmed: send AI's
            // picks so a video still gets a quiz after the dialog closes —
            // but never a second time.
            if (!_confirmed && (_status == "pending" || _status == "ready"))
            {
                // Null lists with both flags true ask for the recommended picks. A failure can
                // only be logged because the window is already gone.
                try { await _api.ConfirmQuizAsync(_videoId, null, null, true, true); }
                catch (Exception ex) { FileLog.Write($"quiz auto-confirm failed: {ex.Message}"); }
                // Set even when the request failed, so the close path never retries.
                _confirmed = true;
            }
        };
    }

    /// <summary>Show without blocking (tray-only watch mode has no parent window).</summary>
    public Task RunAsync()
    {
        var tcs = new TaskCompletionSource();
        // The constructor's Closed handler was attached first, but it is async, so this task can
        // complete before its auto-confirm request returns.
        Closed += (_, _) => tcs.TrySetResult();
        Show();
        Activate();
        return tcs.Task;
    }

    private async Task RefreshAsync()
    {
        try
        {
            var status = await _api.QuizStatusAsync(_videoId);
            // Stored before the switch, so the buttons and the Closed handler act on the latest
            // server state.
            _status = status.Status;
            switch (status.Status)
            {
                case "pending":
                    _message.Text = Loc.T("Transcribing the video, then writing quiz questions. This usually takes a minute or two.");
                    break;
                case "failed":
                    // No spinner / half-open buttons for a final state.
                    _poll.Stop();
                    _progress.IsVisible = false;
                    _message.Text = Loc.T("Couldn't write a quiz from this video. Viewers will still be asked to watch.");
                    _useAi.Content = Loc.T("Done");
                    // Adds a second click handler next to the constructor's one, which ignores
                    // clicks while the status is failed. The button's only effect then is to close
                    // the window.
                    _useAi.Click += (_, _) => Close();
                    break;
                case "confirmed":
                    // Someone already confirmed this quiz, so marking it here keeps the Closed
                    // handler from sending AI's picks on top.
                    _confirmed = true;
                    Close();
                    break;
                default:
                    _poll.Stop();
                    _progress.IsVisible = false;
                    _message.Text = Loc.T("AI pre-selected its best. Uncheck any you don't want, or add your own.");
                    _useAi.Content = Loc.T("Use AI's picks");
                    _send.IsVisible = true;
                    _addOwn.IsVisible = true;
                    // Checkboxes are built only once, so later refreshes would not overwrite the
                    // user's ticks.
                    if (_checks.Count == 0)
                    {
                        foreach (var q in status.Questions)
                        {
                            var cb = new CheckBox
                            {
                                IsChecked = q.Included,
                                Content = QuestionLabel(q),
                            };
                            _checks[q.Id] = cb;
                            _list.Children.Add(cb);
                        }
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // The timer keeps running and `_status` keeps its last value, so the next tick simply
            // retries.
            _message.Text = Loc.T("Quiz status failed: {error}", ("error", ex.Message));
        }
    }

    private static string QuestionLabel(QuizQuestion q)
    {
        var badge = q.Recommended ? " (" + Loc.T("AI pick") + ")" : "";
        // Options A, B, C with CorrectIndex 1 render as "• A   ✓ B   • C".
        var options = string.Join("   ", q.Options.Select((o, i) => (i == q.CorrectIndex ? "✓ " : "• ") + o));
        return q.Text + badge + "\n" + options;
    }

    private async Task ConfirmAsync(bool useRecommended, bool autoConfirm)
    {
        try
        {
            // IsChecked is a nullable bool, so comparing with true leaves out both unticked and
            // indeterminate boxes.
            var included = _checks.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToList();
            // The ticked ids are sent even when useRecommended is true. The flags travel with
            // them, and the server decides how to combine them.
            await _api.ConfirmQuizAsync(_videoId, included, _custom, useRecommended, autoConfirm);
            _confirmed = true;
            Close();
        }
        catch (Exception ex)
        {
            // The window stays open and `_confirmed` stays false, so closing it afterwards still
            // sends AI's picks.
            _message.Text = Loc.T("Couldn't save the quiz: {error}", ("error", ex.Message));
        }
    }
}
