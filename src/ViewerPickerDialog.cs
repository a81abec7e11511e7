/*
 * Collects three kinds of recipients: organisation users found by a debounced search, groups
 * loaded when the dialog is shown (exclusion lists dropped), and typed external emails. Each edit
 * restarts a 300 ms timer whose tick runs SearchAsync, and a version counter discards any reply
 * that arrives after a newer edit or search. Picked users move into _chosen and the right-hand
 * list, and Enter is routed through ProcessCmdKey rather than an AcceptButton. Only an OK close
 * runs FormClosing, which validates the emails, builds Selection and keeps the dialog open on a
 * bad address or an empty choice.
 */
using System.Drawing;
using System.Linq;
using System.Net.Mail;
using System.Windows.Forms;

namespace CalleVio.Win;

/// <summary>
/// Who should get email saying a new recording exists.
///
/// <para>Organisation members and groups are the normal path, external reviewers are
/// addressed by email. Exclusion-list groups are never offered.</para>
/// </summary>
internal sealed class ViewerPickerDialog : Form
{
    /// <summary>
    /// Wraps a directory user so both list boxes can display it through ToString and hand it back
    /// as a typed item.
    /// </summary>
    private sealed record UserItem(DirectoryUser User)
    {
        /// <summary>
        /// An empty email shows just the display name; otherwise it shows "Name (email)".
        /// </summary>
        public override string ToString() => string.IsNullOrEmpty(User.Email)
            ? User.DisplayName
            : $"{User.DisplayName} ({User.Email})";
    }

    /// <summary>
    /// Read by the caller after the dialog closes; only an accepted OK close replaces the value it
    /// was initialised with.
    /// </summary>
    public ViewerSelection Selection { get; private set; } = new(new(), new(), new());

    private readonly Func<string, Task<List<DirectoryUser>>> _searchUsers;
    private readonly Func<Task<List<VideoGroup>>> _listGroups;
    private readonly TextBox _search;
    private readonly ListBox _results;
    private readonly ListBox _selected;
    private readonly CheckedListBox _groups;
    private readonly Label _groupsLabel;
    private readonly TextBox _customerEmails;
    private readonly Label _status;
    private readonly Button _send;
    private readonly System.Windows.Forms.Timer _debounce = new() { Interval = 300 };
    /// <summary>
    /// Incremented on every text change and again at the start of every search; a reply is shown
    /// only if nothing incremented it while the request was awaited.
    /// </summary>
    private int _searchVersion;
    /// <summary>
    /// Kept in step with the items in _selected; it hides already chosen people from new results
    /// and supplies the user ids for Selection.
    /// </summary>
    private readonly List<DirectoryUser> _chosen = new();
    /// <summary>
    /// Filled in the same order as _groups, so a checked index in the list box is also the index of
    /// its group here.
    /// </summary>
    private List<VideoGroup> _groupItems = new();

    /// <summary>
    /// Binds the delegate-based constructor to the API client's search and group-listing calls.
    /// </summary>
    public ViewerPickerDialog(ApiClient api, string title)
        : this(api.SearchUsersAsync, api.ListGroupsAsync, title)
    {
    }

    public ViewerPickerDialog(
        Func<string, Task<List<DirectoryUser>>> searchUsers,
        Func<Task<List<VideoGroup>>> listGroups,
        string title)
    {
        _searchUsers = searchUsers;
        _listGroups = listGroups;
        Text = "Who should watch this?";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        // Pixel-exact: we do the scaling ourselves below.
        AutoScaleMode = AutoScaleMode.None;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(L(12));

        var fieldWidth = L(300);
        var layout = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Dock = DockStyle.Fill,
        };
        // The first column is L(12) wider than the fields, which leaves a gap between the two
        // columns.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, fieldWidth + L(12)));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, fieldWidth));

        var intro = new Label
        {
            Text = $"“{title}” — CalleVio will tell you who opened it and who finished, and remind the rest.",
            AutoSize = true,
            MaximumSize = new Size(fieldWidth * 2, 0),
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 0, 0, L(8)),
        };
        layout.Controls.Add(intro, 0, 0);
        layout.SetColumnSpan(intro, 2);

        layout.Controls.Add(new Label { Text = "Find people in your organization", AutoSize = true }, 0, 1);
        layout.Controls.Add(new Label { Text = "Will be asked to watch", AutoSize = true }, 1, 1);

        _search = new TextBox { Width = fieldWidth };
        // Restarting the timer on each keystroke means a search runs only after 300 ms of no
        // typing. The old text's results go at once, and a reply still on its way for it is
        // dropped, so Enter never adds a person from a query that is no longer typed.
        _search.TextChanged += (_, _) => { _searchVersion++; _results.Items.Clear(); _debounce.Stop(); _debounce.Start(); };
        _search.KeyDown += (_, e) =>
        {
            // Down arrow hands the keyboard to the result list.
            if (e.KeyCode == Keys.Down && _results.Items.Count > 0)
            {
                _results.Focus();
                _results.SelectedIndex = 0;
                e.Handled = true;
            }
        };
        AcceptButton = null;
        layout.Controls.Add(_search, 0, 2);

        _results = new ListBox { Width = fieldWidth, Height = L(120), IntegralHeight = false };
        _results.DoubleClick += (_, _) => AddSelected();
        layout.Controls.Add(_results, 0, 3);

        // Tall enough to line up with the search box plus the results list beside it, since it
        // spans both rows.
        _selected = new ListBox { Width = fieldWidth, Height = L(120) + L(24) + _search.Margin.Vertical, IntegralHeight = false };
        _selected.DoubleClick += (_, _) => RemoveSelected();
        _selected.KeyDown += (_, e) =>
        {
            // Delete/Backspace takes the selected person back out.
            if (e.KeyCode is Keys.Delete or Keys.Back)
            {
                RemoveSelected();
                e.Handled = true;
            }
        };
        layout.Controls.Add(_selected, 1, 2);
        layout.SetRowSpan(_selected, 2);

        // Only when there is something to pick — an organization with no groups yet should
        // not see an empty box that looks broken.
        _groupsLabel = new Label { Text = "Groups", AutoSize = true, Margin = new Padding(L(3), L(8), L(3), 0), Visible = false };
        layout.Controls.Add(_groupsLabel, 0, 4);
        _groups = new CheckedListBox { Width = fieldWidth, Height = L(72), IntegralHeight = false, CheckOnClick = true, Visible = false };
        layout.Controls.Add(_groups, 0, 5);

        layout.Controls.Add(
            new Label
            {
                Text = "Outside your organization (emails, comma-separated)",
                AutoSize = true,
                MaximumSize = new Size(fieldWidth, 0),
                Margin = new Padding(L(3), L(8), L(3), 0),
            },
            1,
            4);
        _customerEmails = new TextBox { Width = fieldWidth };
        layout.Controls.Add(_customerEmails, 1, 5);

        _status = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(fieldWidth * 2, 0),
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(L(3), L(10), L(3), 0),
            Text = "Double-click a name to add or remove it.",
        };
        layout.Controls.Add(_status, 0, 6);
        layout.SetColumnSpan(_status, 2);

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, L(8), 0, 0),
        };
        // No AcceptButton: Enter is routed by ProcessCmdKey instead.
        _send = new Button
        {
            Text = "Send to viewers",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            MinimumSize = new Size(L(120), L(30)),
        };
        var skip = new Button
        {
            Text = "Just copy the link",
            DialogResult = DialogResult.Cancel,
            AutoSize = true,
            MinimumSize = new Size(L(120), L(30)),
        };
        buttons.Controls.Add(_send);
        buttons.Controls.Add(skip);

        layout.Controls.Add(buttons, 0, 7);
        layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);

        CancelButton = skip;
        // Send is drawn as the default button.
        _send.NotifyDefault(true);

        // Stopping first makes each pause in typing trigger a single search.
        _debounce.Tick += async (_, _) =>
        {
            _debounce.Stop();
            await SearchAsync();
        };

        // "Send to viewers" exists to send to someone: with nobody chosen the dialog
        // stays open and says why.
        FormClosing += (_, e) =>
        {
            // Cancel or the close box skips validation, so Selection keeps its previous value.
            if (DialogResult != DialogResult.OK)
            {
                return;
            }

            var typed = _customerEmails.Text.Split(new[] { ',', ';', ' ' },
                StringSplitOptions.RemoveEmptyEntries).Select(m => m.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Addresses are checked at submit, not on every keystroke.
            var badEmail = typed.FirstOrDefault(m => !MailAddress.TryCreate(m, out var _));
            if (badEmail != null)
            {
                _status.Text = $"“{badEmail}” is not an email address.";
                e.Cancel = true;
                return;
            }
            // Maps checked positions back to group ids through the shared order of _groups and
            // _groupItems.
            var groupIds = _groups.CheckedIndices.Cast<int>().Select(i => _groupItems[i].Id).ToList();
            Selection = new ViewerSelection(
                _chosen.Select(u => u.Id).ToList(),
                groupIds,
                typed);

            if (Selection.IsEmpty)
            {
                _status.Text = "Add at least one person, group, or email — or choose “Just copy the link”.";
                e.Cancel = true;
            }
        };

        // Focus moves first so typing can start while the groups are still loading.
        Shown += async (_, _) =>
        {
            _search.Focus();
            await LoadGroupsAsync();
        };
    }

    // Per-monitor device pixels.
    private int L(int logical) => LogicalToDeviceUnits(logical);

    /// <summary>
    /// Enter is checked in order: add a highlighted result, add the top result from the search box,
    /// then send from anywhere except the emails box.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Enter)
        {
            // Enter on a highlighted result adds that person.
            if (ActiveControl == _results && _results.SelectedItem != null)
            {
                AddSelected();
                return true;
            }
            // Enter in the search box takes the first result without the user moving to the list.
            if (ActiveControl == _search && _results.Items.Count > 0)
            {
                _results.SelectedIndex = 0;
                AddSelected();
                return true;
            }
            // Enter in the emails box is left alone; anywhere else it sends.
            if (ActiveControl != _customerEmails)
            {
                _send.PerformClick();
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Drops exclusion-list groups and reveals the groups box only if something remains. A failure
    /// leaves the groups hidden and shows the error in the status line.
    /// </summary>
    private async Task LoadGroupsAsync()
    {
        try
        {
            _groupItems = (await _listGroups())
                .Where(g => !g.IsExclusionList)
                .ToList();
            foreach (var g in _groupItems)
            {
                _groups.Items.Add(g.Name);
            }

            _groupsLabel.Visible = _groups.Visible = _groupItems.Count > 0;
        }
        catch (Exception ex)
        {
            _status.Text = "Groups unavailable: " + ex.Message;
        }
    }

    /// <summary>
    /// Queries shorter than two characters after trimming are never sent: "Jo" is searched, "J"
    /// only clears the results.
    /// </summary>
    private async Task SearchAsync()
    {
        var query = _search.Text.Trim();
        // Incrementing here as well means a reply from an earlier tick loses to a later search
        // even when the text did not change.
        var version = ++_searchVersion;
        if (query.Length < 2)
        {
            _results.Items.Clear();
            return;
        }
        try
        {
            var found = await _searchUsers(query);
            // Newer typing or a newer search has started; this reply would show results for text
            // that is no longer in the box.
            if (version != _searchVersion)
            {
                return;
            }

            _results.Items.Clear();
            // People already chosen are filtered out by id, so a result can't be added twice
            // through the list.
            foreach (var user in found.Where(u => _chosen.All(c => c.Id != u.Id)))
            {
                _results.Items.Add(new UserItem(user));
            }

            // The status depends on the raw reply count, so when every match is already chosen the
            // list is empty but the usual hint stays.
            _status.Text = found.Count == 0 ? "No one matches that." : "Double-click a name to add or remove it.";
        }
        catch (Exception ex)
        {
            _status.Text = "Search failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Moves the highlighted result into the chosen list and returns focus to the search box so the
    /// next name can be typed at once.
    /// </summary>
    private void AddSelected()
    {
        if (_results.SelectedItem is not UserItem item)
        {
            return;
        }

        _chosen.Add(item.User);
        _selected.Items.Add(item);
        _results.Items.Remove(item);
        _search.Focus();
    }

    /// <summary>
    /// A removed person does not reappear in the results until the next search runs.
    /// </summary>
    private void RemoveSelected()
    {
        if (_selected.SelectedItem is not UserItem item)
        {
            return;
        }

        _chosen.Remove(item.User);
        _selected.Items.Remove(item);
    }
}
