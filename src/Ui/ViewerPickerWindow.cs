using System.Net.Mail;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace CalleVio.Win.Ui;

/// <summary>Who should watch a video.</summary>
internal sealed class ViewerPickerWindow : Window
{
    private readonly Func<string, Task<List<DirectoryUser>>> _searchUsers;
    private readonly Func<Task<List<VideoGroup>>> _listGroups;
    private readonly TextBox _search;
    private readonly ListBox _results;
    private readonly ListBox _selected;
    private readonly StackPanel _groups;
    private readonly TextBlock _groupsLabel;
    private readonly TextBox _customerEmails;
    private readonly CheckBox _seenProof;
    private readonly CheckBox _askQuiz;
    private readonly CheckBox _notifyOnStart;
    private readonly ComboBox _questionCount;
    private readonly TextBlock _quizHint;
    private readonly TextBlock _status;
    private readonly Button _send;
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private readonly List<DirectoryUser> _chosen = [];
    private List<VideoGroup> _groupItems = [];
    private readonly List<CheckBox> _groupChecks = [];
    private int _searchVersion;
    private ViewerSelection? _result;

    public ViewerPickerWindow(ApiClient api, string title)
        : this(api.SearchUsersAsync, api.ListGroupsAsync, title) { }

    public ViewerPickerWindow(
        Func<string, Task<List<DirectoryUser>>> searchUsers,
        Func<Task<List<VideoGroup>>> listGroups,
        string title)
    {
        _searchUsers = searchUsers;
        _listGroups = listGroups;

        VsUi.Dialog(this, Loc.T("Who should watch this?"), chrome: true);

        // Resizable and opens tall, so the hint, the Groups header and the button row fit.
        CanResize = true;
        SizeToContent = SizeToContent.Manual;
        Width = 820;
        Height = 640;
        MinHeight = 420;

        var hint = VsTheme.Hint(Loc.T("“{title}” — CalleVio will tell you who opened it and who finished, and remind the rest.", ("title", title)));
        hint.MaxWidth = 776;
        hint.Margin = new Thickness(0, 0, 0, 8);

        // "Find people in your organization" / "Will be asked to watch" sit side by side,
        // 380 wide each.
        const double columnWidth = 380;

        _search = new TextBox
        {
            PlaceholderText = Loc.T("Type a name or email"),
            Width = columnWidth
        };
        // Restarting the timer on every change delays the search until typing pauses for 300 ms.
        // The old text's results go at once, and a reply still on its way for it is dropped, so
        // Enter never adds a person from a query that is no longer typed.
        _search.TextChanged += (_, _) => { _searchVersion++; _results.Items.Clear(); _debounce.Stop(); _debounce.Start(); };

        _results = new ListBox { Width = columnWidth, Height = 220 };
        _results.DoubleTapped += (_, _) => AddSelected();

        // Double-click, Delete or Backspace removes the highlighted person.
        _selected = new ListBox { Width = columnWidth, Height = 220 };
        _selected.DoubleTapped += (_, _) => RemoveSelected();
        _selected.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Delete or Key.Back)
            {
                RemoveSelected();
                e.Handled = true;
            }
        };

        // Keyboard path: type a name, press Down to reach the results, Enter to
        // add — repeated for as many people as needed — then Enter on the dialog sends.
        _search.KeyDown += (_, e) =>
        {
            // Moving focus into the results only when there are any keeps Down from leaving the
            // search box for an empty list.
            if (e.Key == Key.Down && _results.Items.Count > 0)
            {
                _results.Focus();
                _results.SelectedIndex = 0;
                e.Handled = true;
            }
        };

        _groupsLabel = new TextBlock { Text = Loc.T("Groups"), Margin = new Thickness(0, 8, 0, 2), IsVisible = false };
        _groups = new StackPanel { Spacing = 2, IsVisible = false };

        var customerLabel = new TextBlock
        {
            Text = Loc.T("Outside your organization (emails, comma-separated)"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = columnWidth,
            Margin = new Thickness(0, 8, 0, 2)
        };
        _customerEmails = new TextBox { Width = columnWidth };

        // Quiz off by default; turning it on shows a hint that the questions come later.
        _seenProof = new CheckBox
        {
            Content = Loc.T("Ask for Seen proof"),
            IsChecked = true,
            Margin = new Thickness(0, 10, 0, 0)
        };
        _notifyOnStart = new CheckBox { Content = Loc.T("Email me when someone starts this video") };
        _askQuiz = new CheckBox { Content = Loc.T("Ask a quiz after they watch") };
        _questionCount = new ComboBox { Width = 72, IsVisible = false };
        for (int i = 1; i <= 10; i++)
            _questionCount.Items.Add(i);
        _questionCount.SelectedItem = 5;

        _quizHint = VsTheme.Hint(Loc.T("Questions are written after the video is transcribed. You'll pick which to keep in the next step — they aren't ready yet."));
        _quizHint.IsVisible = false;
        _quizHint.MaxWidth = 776;
        _askQuiz.IsCheckedChanged += (_, _) => _quizHint.IsVisible = _questionCount.IsVisible = _askQuiz.IsChecked == true;

        // Flows under the two columns and wraps within the window's width.
        _status = VsTheme.Hint(Loc.T("Double-click a name to add or remove it."));
        _status.MaxWidth = 776;
        _status.Margin = new Thickness(0, 10, 0, 0);

        _send = VsUi.PrimaryButton(Loc.T("Send to viewers"));
        var later = VsUi.SecondaryButton(Loc.T("Not now"));
        _send.Click += (_, _) => TrySend();
        later.Click += (_, _) => Close();

        // Two-column layout: the people-finding column on the left, who-gets-it on the
        // right, every option below both spanning the window. Both columns are the same
        // width so the ListBoxes line up.
        var find = new StackPanel { Spacing = 4 };
        find.Children.Add(new TextBlock { Text = Loc.T("Find people in your organization") });
        find.Children.Add(_search);
        find.Children.Add(_results);
        find.Children.Add(_groupsLabel);
        find.Children.Add(new ScrollViewer { Content = _groups, MaxHeight = 140 });

        var chosen = new StackPanel { Spacing = 4 };
        chosen.Children.Add(new TextBlock { Text = Loc.T("Will be asked to watch") });
        chosen.Children.Add(_selected);
        chosen.Children.Add(customerLabel);
        chosen.Children.Add(_customerEmails);

        var columns = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 16 };
        columns.Children.Add(find);
        columns.Children.Add(chosen);

        // The content scrolls inside the window, so hints and errors stay visible,
        // while the buttons stay pinned at the bottom.
        var body = new ScrollViewer
        {
            Content = new StackPanel
            {
                Children =
                {
                    hint, columns, _seenProof, _notifyOnStart,
                    // The question count sits beside the quiz option and shows with it.
                    new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { _askQuiz, _questionCount } },
                    _quizHint, _status,
                }
            },
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var buttons = VsUi.ButtonRow(later, _send);
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Margin = new Thickness(20, 16, 20, 12)
        };
        Grid.SetRow(body, 0);
        Grid.SetRow(buttons, 1);
        root.Children.Add(body);
        root.Children.Add(buttons);
        Content = root;

        // The timer is stopped before searching so one pause in typing triggers exactly one
        // search; each keystroke restarts the 300 ms wait.
        _debounce.Tick += async (_, _) => { _debounce.Stop(); await SearchAsync(); };
        KeyDown += OnWindowKeyDown;
        Opened += async (_, _) =>
        {
            // Cap the height to the screen's work area first, so the top of the window
            // and its buttons stay reachable on short displays.
            FitToWorkArea();
            _search.Focus();
            await LoadGroupsAsync();
        };
    }

    /// <summary>Keep the whole dialog on its screen on short displays: cap the height to
    /// the working area.</summary>
    private void FitToWorkArea()
    {
        var screen = Screens?.ScreenFromWindow(this) ?? Screens?.Primary;
        if (screen is null) return;
        // WorkingArea is in physical pixels while window sizes are in DIPs.
        var scale = screen.Scaling > 0.1 ? screen.Scaling : 1.0;
        var maxHeight = screen.WorkingArea.Height / scale - 32;
        // The cap never drops below MinHeight (420), even if the screen is shorter, so the layout
        // keeps its minimum size.
        MaxHeight = Math.Max(MinHeight, maxHeight);
        if (Height > MaxHeight) Height = MaxHeight;
    }

    public Task<ViewerSelection?> RunAsync()
    {
        var tcs = new TaskCompletionSource<ViewerSelection?>();
        // The task completes on any close, whether by Send, Not now, Escape or the title bar;
        // _result stays null unless TrySend accepted a selection, so null means skipped.
        Closed += (_, _) => tcs.TrySetResult(_result);
        Show();
        Activate();
        return tcs.Task;
    }

    /// <summary>Escape closes. Enter in the results list adds the highlighted person, Enter
    /// while typing adds the top result, and Enter anywhere else but the emails box sends.</summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
        else if (e.Key == Key.Enter)
        {
            // Enter in the results list only adds when a row is highlighted; otherwise it falls
            // through to the later branches.
            if (_results.IsKeyboardFocusWithin && _results.SelectedItem is not null)
            {
                AddSelected();
                e.Handled = true;
            }
            else if (_search.IsKeyboardFocusWithin && _results.Items.Count > 0)
            {
                // Enter in the search box adds the top result.
                _results.SelectedIndex = 0;
                AddSelected();
                e.Handled = true;
            }
            else if (!_customerEmails.IsKeyboardFocusWithin)
            {
                TrySend();
                e.Handled = true;
            }
        }
    }

    private void TrySend()
    {
        var emails = (_customerEmails.Text ?? "")
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(m => m.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The first invalid address stops the send and is named in the status line; nothing is
        // returned until every entry parses.
        var bad = emails.FirstOrDefault(m => !MailAddress.TryCreate(m, out _));
        if (bad is not null)
        {
            _status.Text = Loc.T("“{email}” is not an email address.", ("email", bad));
            return;
        }

        // Each group checkbox carries its group Id in Tag, set in LoadGroupsAsync, so the cast
        // holds for every item in _groupChecks.
        var groupIds = _groupChecks.Where(c => c.IsChecked == true).Select(c => (Guid)c.Tag!).ToList();
        // Falls back to 5, the initial selection, if nothing in the 1–10 list is selected.
        var count = _questionCount.SelectedItem is int n ? n : 5;
        var selection = new ViewerSelection(
            _chosen.Select(u => u.Id).ToList(), groupIds, emails,
            _seenProof.IsChecked == true, _askQuiz.IsChecked == true, count,
            _notifyOnStart.IsChecked == true);
        // An empty selection is refused here rather than returned, so callers never get a non-null
        // result with no recipients.
        if (selection.IsEmpty)
        {
            _status.Text = Loc.T("Add at least one person, group, or email — or close this window to skip.");
            return;
        }
        _result = selection;
        Close();
    }

    private async Task LoadGroupsAsync()
    {
        try
        {
            // Exclusion lists aren't recipients.
            _groupItems = (await _listGroups()).Where(g => !g.IsExclusionList).ToList();
            foreach (var group in _groupItems)
            {
                var check = new CheckBox { Content = group.Name, Tag = group.Id };
                _groupChecks.Add(check);
                _groups.Children.Add(check);
            }
            // The Groups header and list appear only when at least one non-exclusion group exists.
            _groupsLabel.IsVisible = _groups.IsVisible = _groupItems.Count > 0;
        }
        catch (Exception ex)
        {
            // A failed group load leaves people search and emails usable; only the status line
            // reports it.
            _status.Text = Loc.T("Groups unavailable: {error}", ("error", ex.Message));
        }
    }

    private async Task SearchAsync()
    {
        var query = _search.Text?.Trim() ?? "";
        // The counter is bumped before the length check, so a short query also invalidates any
        // search still in flight; otherwise a late reply could refill the list after it was
        // cleared.
        var version = ++_searchVersion;    // ignore stale responses (typing fast)
        if (query.Length < 2)
        {
            _results.Items.Clear();
            return;
        }
        try
        {
            var users = await _searchUsers(query);
            // A newer keystroke has started another search since this one began; dropping this
            // reply keeps older results from overwriting newer ones.
            if (version != _searchVersion) return;
            _results.Items.Clear();
            // People already chosen are filtered out, so the same person cannot be added twice
            // from a fresh search.
            foreach (var user in users.Where(u => _chosen.All(c => c.Id != u.Id)))
                _results.Items.Add(new UserItem(user));
            _status.Text = users.Count == 0 ? Loc.T("No one matches that.") : Loc.T("Double-click a name to add or remove it.");
        }
        catch (Exception ex)
        {
            _status.Text = Loc.T("Search failed: {error}", ("error", ex.Message));
        }
    }

    private void AddSelected()
    {
        if (_results.SelectedItem is not UserItem item) return;
        // Adding keeps _chosen and the right-hand list in step, and moves the same item out of the
        // results.
        _chosen.Add(item.User);
        _selected.Items.Add(item);
        _results.Items.Remove(item);
        _search.Focus();     // keyboard path: add several people without touching the mouse
    }

    private void RemoveSelected()
    {
        if (_selected.SelectedItem is not UserItem item) return;
        // Removing only drops the person from the chosen side; they reappear in results on the
        // next search.
        _chosen.Remove(item.User);
        _selected.Items.Remove(item);
    }

    private sealed record UserItem(DirectoryUser User)
    {
        /// <summary>
        /// Shown text in both lists; the email is added in brackets only when one is present.
        /// </summary>
        public override string ToString() =>
            string.IsNullOrEmpty(User.Email) ? User.DisplayName : $"{User.DisplayName} ({User.Email})";
    }
}
