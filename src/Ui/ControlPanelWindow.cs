/*
 * Builds a resizable window, entirely in code, that holds the recording buttons, a status line,
 * and a searchable list of the signed-in user's items filtered by folder, fetched through
 * ApiClient. Clicks and file drops are not handled here; they are raised as events for the owner,
 * which reports back through SetBusy, SetPaused, SetStopLabel, RefreshSignedIn and RefreshRecent.
 * A library load stores items and folders in fields, and RenderList rebuilds the ListBox from them
 * whenever the search text, folder selection, sign-in state or loading state changes. Each row
 * starts a thumbnail download in the background, and a duration probe for videos that have no
 * length. Both are throttled by semaphores and write their results on the UI thread. Closing only
 * hides the window unless CloseForExit ran first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace CalleVio.Win.Ui;

/// <summary>Main recorder panel: capture actions, region mode, recording state, and the "My Links" videos.</summary>
internal sealed class ControlPanelWindow : Window
{
    /// <summary>
    /// Used to list items and folders, create folders and move items between folders; every failure
    /// is caught and shown on the status line.
    /// </summary>
    private readonly ApiClient _api;
    /// <summary>
    /// Called afresh on each check rather than cached; a null result means signed out, which blocks
    /// library loads, empties the list and makes the sign button sign in.
    /// </summary>
    private readonly Func<string?> _signedInAs;

    // The hub — every recording action lives here.
    private readonly Button _stop, _pause, _discard;
    /// <summary>
    /// Holds Stop, Pause and Discard in columns 0, 2 and 4, with 6-pixel spacer columns between
    /// them; it stays hidden until SetBusy reports recording.
    /// </summary>
    private readonly Grid _recordingRow;
    private readonly TextBlock _status, _signedIn;

    private readonly TextBox _search;
    private readonly ComboBox _folderFilter;
    private readonly Button _newFolder, _refresh;
    private readonly TextBlock _empty;
    private readonly ProgressBar _loading;
    private readonly StackPanel _loadingPanel;
    private readonly ListBox _list;
    private readonly Button _sign;
    // Shared for the session; thumbnails load at most four at a time.
    private readonly HttpClient _thumbs = new();
    private readonly SemaphoreSlim _thumbGate = new(4);
    /// <summary>
    /// Duration probes run one at a time because each one opens its own media player.
    /// </summary>
    private readonly SemaphoreSlim _durationGate = new(1);
    /// <summary>
    /// The last fetched items; RenderList filters this list in memory, so typing or changing
    /// folders never calls the server.
    /// </summary>
    private List<LibraryItem> _items = new();
    /// <summary>
    /// Its order matches the folder filter entries from index 2 onward and the entries of each
    /// row's Move to folder submenu.
    /// </summary>
    private List<VideoFolder> _folderList = new();
    /// <summary>
    /// Non-null while a review request started from a row button is in flight; rows rendered during
    /// that time get a disabled review button.
    /// </summary>
    private string? _sendingSlug;
    /// <summary>
    /// Only CloseForExit sets this; while it is false the Closing handler cancels the close and
    /// hides the window.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// True from the start to the end of a signed-in fetch; it keeps Refresh disabled and lets
    /// RenderList show the spinner when nothing is listed yet.
    /// </summary>
    private bool _libraryLoading;

    public event Action? UploadVideoClicked;
    public event Action? StopRecordingClicked;
    public event Action? PauseToggleClicked;
    public event Action? DiscardClicked;
    public event Action<string>? UploadFileDropped;
    public event Action? LocalFolderClicked;
    public event Action? HotkeysClicked;
    public event Action? SignInClicked;
    public event Action? SignOutClicked;
    /// <summary>
    /// This returns a Task so the row button can await the whole request before clearing
    /// _sendingSlug; with no subscriber, the button does nothing.
    /// </summary>
    public event Func<LibraryItem, Task>? SendForReview;

    public ControlPanelWindow(ApiClient api, Func<string?> signedInAs)
    {
        _api = api;
        _signedInAs = signedInAs;
        // Called before any window property is set or any control is created.
        AvaloniaBoot.Start();

        Title = Loc.T("CalleVio");
        Icon = VsUi.AppIcon;
        Width = 640; Height = 680;
        MinWidth = 520; MinHeight = 480;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (Loc.IsRtl)
            FlowDirection = Avalonia.Media.FlowDirection.RightToLeft;

        var version = typeof(ControlPanelWindow).Assembly.GetName().Version;
        string versionText = version is null ? "CalleVio" : $"CalleVio {version.Major}.{version.Minor}.{version.Build}";

        // The recording hub: Stop / Pause / Discard, large tap targets.
        _stop = new Button
        {
            Background = new SolidColorBrush(VsTheme.Danger), Foreground = Brushes.White,
            MinHeight = 40, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        VsUi.HoverPalette(_stop, Color.FromRgb(190, 60, 60), Color.FromRgb(168, 53, 53),
            foreground: Colors.White, borderNormal: null);
        _stop.Click += (_, _) => StopRecordingClicked?.Invoke();

        _pause = new Button
        {
            Content = Loc.T("Pause"), MinHeight = 40, MinWidth = 76,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        _pause.Click += (_, _) => PauseToggleClicked?.Invoke();

        _discard = new Button
        {
            Content = Loc.T("Discard"), MinHeight = 40, MinWidth = 76,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        _discard.Click += (_, _) => DiscardClicked?.Invoke();

        _recordingRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,6,Auto,6,Auto"),
            IsVisible = false,
            Margin = new Avalonia.Thickness(0, 0, 0, 6),
        };
        Grid.SetColumn(_stop, 0);
        Grid.SetColumn(_pause, 2);
        Grid.SetColumn(_discard, 4);
        _recordingRow.Children.Add(_stop);
        _recordingRow.Children.Add(_pause);
        _recordingRow.Children.Add(_discard);

        _status = VsTheme.Hint("");
        _signedIn = new TextBlock
        {
            FontSize = 12, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center,
        };
        _search = new TextBox { PlaceholderText = Loc.T("Search recordings") };
        // Every property change fires this handler, but only a Text change re-renders, so each
        // keystroke refilters the cached items.
        _search.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
                RenderList();
        };

        _folderFilter = new ComboBox { MinWidth = 150, Margin = new Avalonia.Thickness(6, 0, 6, 0) };
        // RenderList maps the selected index: 0 means all items, 1 means items with no folder, and
        // 2 or higher means _folderList[index - 2].
        _folderFilter.SelectionChanged += (_, _) => RenderList();
        _newFolder = VsUi.SecondaryButton(Loc.T("New Folder"));
        _newFolder.Click += async (_, _) => await PromptNewFolderAsync();
        _refresh = VsUi.SecondaryButton(Loc.T("Refresh"));
        _refresh.Click += async (_, _) => await RefreshLibraryAsync();

        _loading = new ProgressBar { IsIndeterminate = true, Height = 4, Width = 180 };
        _empty = new TextBlock
        {
            Text = Loc.T("Sign in to see your recordings"), Opacity = 0.7,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        };
        // Sits over the list in the same cell and shows either the spinner with a message or the
        // message alone; RenderList hides it only when at least one item is listed.
        _loadingPanel = new StackPanel
        {
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
            Children = { _loading, _empty },
        };
        _list = new ListBox
        {
            Background = Brushes.Transparent, BorderThickness = new Avalonia.Thickness(0),
            Padding = new Avalonia.Thickness(0),
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
        // Each LibraryItem is turned into a card by Row; a null item becomes an empty Border.
        _list.ItemTemplate = new FuncDataTemplate<LibraryItem>((item, _) =>
            item is not null ? Row(item) : new Border());

        var localFolder = VsUi.SecondaryButton(Loc.T("Local Folder"));
        localFolder.Click += (_, _) => LocalFolderClicked?.Invoke();
        var hotkeysButton = VsUi.SecondaryButton(Loc.T("Hotkeys"));
        hotkeysButton.Click += (_, _) => HotkeysClicked?.Invoke();
        var uploadVideo = VsUi.SecondaryButton(Loc.T("Upload Video File…"));
        uploadVideo.Click += (_, _) => UploadVideoClicked?.Invoke();
        _sign = VsUi.SecondaryButton(Loc.T("Sign In…"));
        // One button both signs in and signs out, depending on the current state; RefreshSignedIn
        // keeps its label in step.
        _sign.Click += (_, _) =>
        {
            if (_signedInAs() is null) SignInClicked?.Invoke();
            else SignOutClicked?.Invoke();
        };

        var header = new DockPanel { Margin = new Avalonia.Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(_signedIn, Dock.Right);
        header.Children.Add(_signedIn);
        header.Children.Add(new StackPanel
        {
            Children =
            {
                new TextBlock { Text = Loc.T("CalleVio"), FontSize = 18, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = versionText, FontSize = 11, Opacity = 0.55 },
            },
        });

        // The right-docked children are added first and stack leftward: Refresh at the edge, then
        // New Folder, then the folder filter. The search box is added last and fills the remaining
        // width.
        var filterRow = new DockPanel { Margin = new Avalonia.Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(_refresh, Dock.Right);
        filterRow.Children.Add(_refresh);
        DockPanel.SetDock(_newFolder, Dock.Right);
        filterRow.Children.Add(_newFolder);
        DockPanel.SetDock(_folderFilter, Dock.Right);
        filterRow.Children.Add(_folderFilter);
        filterRow.Children.Add(_search);

        var footer = new DockPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        var footerButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { localFolder, hotkeysButton, uploadVideo },
        };
        DockPanel.SetDock(_sign, Dock.Right);
        footer.Children.Add(_sign);
        footer.Children.Add(footerButtons);

        // The rows are header, recording hub, status, filters, the list taking all leftover
        // height, and the footer.
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto"),
        };
        layout.Children.Add(header);
        Grid.SetRow(_recordingRow, 1);
        layout.Children.Add(_recordingRow);
        Grid.SetRow(_status, 2);
        layout.Children.Add(_status);
        Grid.SetRow(filterRow, 3);
        layout.Children.Add(filterRow);
        // The list and the loading panel share one cell; the loading panel is drawn on top because
        // it is added later.
        var center = new Panel();
        center.Children.Add(_list);
        center.Children.Add(_loadingPanel);
        Grid.SetRow(center, 4);
        layout.Children.Add(center);
        Grid.SetRow(footer, 5);
        layout.Children.Add(footer);
        Content = new Border { Padding = new Avalonia.Thickness(16), Child = layout };

        DragDrop.SetAllowDrop(this, true);
        // A drag shows the Copy effect only when the first dragged file has a video extension that
        // DroppedVideo accepts. Direct plus Bubble routing lets drags over child controls reach
        // this handler as well.
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            if (DroppedVideo(e) is not null)
                e.DragEffects = DragDropEffects.Copy;
            else
                e.DragEffects = DragDropEffects.None;
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        // The drop hands the local path to UploadFileDropped; any other drop is ignored.
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (DroppedVideo(e) is { } path)
                UploadFileDropped?.Invoke(path);
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        // App stays alive in the tray, so a close just hides. Exit goes through
        // CloseForExit.
        Closing += (_, e) =>
        {
            if (!_allowClose)
            {
                e.Cancel = true;
                Hide();
            }
        };
        // Fills the list at startup without awaiting, so the constructor returns while the fetch
        // runs.
        RefreshSignedIn();
        _ = RefreshLibraryAsync();
    }

    /// <summary>Actually close the window. Used on app exit.</summary>
    public void CloseForExit()
    {
        // Has to be set before Close so the Closing handler lets this close through.
        _allowClose = true;
        Close();
    }

    /// <summary>Show the panel and bring it to the foreground.</summary>
    public void Reveal()
    {
        Show();
        // Restores a minimized window, then refreshes sign-in and the library each time the panel
        // is shown.
        WindowState = WindowState.Normal;
        Activate();
        RefreshSignedIn();
        _ = RefreshLibraryAsync();
    }

    public void RefreshLabels() { }

    /// <summary>Reloads the recordings list.</summary>
    public void RefreshRecent() => _ = RefreshLibraryAsync();

    /// <summary>Set the status line, and show the recording hub while recording/paused.</summary>
    public void SetBusy(string? status, bool recording)
    {
        // A null status clears the line.
        _status.Text = status ?? "";
        _recordingRow.IsVisible = recording;
        // Resets the Pause label when recording ends, so the next recording does not start out
        // showing Resume.
        if (!recording)
            _pause.Content = Loc.T("Pause");
    }

    /// <summary>The hub's Stop button doubles as the pick-a-region button while selecting.</summary>
    public void SetStopLabel(string label)
    {
        _stop.Content = label;
    }

    public void SetPaused(bool paused)
    {
        // Only the label changes here; the pause state itself lives with the owner, which raises
        // this through PauseToggleClicked.
        _pause.Content = paused ? Loc.T("Resume") : Loc.T("Pause");
    }

    public void RefreshSignedIn()
    {
        var who = _signedInAs();
        _signedIn.Text = who is null ? Loc.T("Not signed in") : Loc.T("Signed in as {name}", ("name", who));
        _sign.Content = who is null ? Loc.T("Sign In…") : Loc.T("Sign Out");
        // Refresh stays disabled during a fetch even when the sign-in state changes in the middle
        // of it.
        _refresh.IsEnabled = who is not null && !_libraryLoading;
        _newFolder.IsEnabled = who is not null;
        // On sign-out the cached items are dropped at once, so the previous account's list
        // disappears without waiting for a fetch.
        if (who is null)
        {
            _items = new List<LibraryItem>();
            RenderList();
        }
    }

    /// <summary>
    /// Fetches items and folders, updates the folder filter, and re-renders. The loading flag and
    /// the Refresh button are reset after both success and failure, because every exception is
    /// caught.
    /// </summary>
    public async Task RefreshLibraryAsync()
    {
        // While signed out there is nothing to fetch; the list is emptied and any loading state is
        // cleared.
        if (_signedInAs() is null)
        {
            _items = new List<LibraryItem>();
            _libraryLoading = false;
            RenderList();
            return;
        }
        _libraryLoading = true;
        _refresh.IsEnabled = false;
        // Renders before the first await, so the spinner appears when the list is empty, while a
        // list already on screen stays visible.
        RenderList();
        try
        {
            // If this throws, _items keeps the previous list, folders are not fetched, and the
            // error message goes to the status line.
            _items = await _api.ListMyLinksAsync();
            // A failed folder fetch leaves an empty folder list, so the items still show but the
            // folder filter and move menus list no folders.
            try { _folderList = await _api.ListFoldersAsync(); }
            catch { _folderList = new List<VideoFolder>(); }
            FillFolderFilter();
        }
        catch (Exception ex)
        {
            FileLog.Write("library failed: " + ex.Message);
            _status.Text = ex.Message;
        }
        _libraryLoading = false;
        _refresh.IsEnabled = true;
        RenderList();
    }

    private void RenderList()
    {
        // ItemsSource is cleared before each render, so every row the template shows is built anew
        // by Row and starts its own thumbnail download.
        _list.ItemsSource = null;
        if (_signedInAs() is null)
        {
            _empty.Text = Loc.T("Sign in to see your recordings");
            _loading.IsVisible = false;
            _loadingPanel.IsVisible = true;
            return;
        }
        // Only block on loading when there's nothing on screen yet — a background
        // refresh while browsing shouldn't flash the list away.
        if (_libraryLoading && _items.Count == 0)
        {
            _empty.Text = Loc.T("Loading recordings…");
            _loading.IsVisible = true;
            _loadingPanel.IsVisible = true;
            return;
        }
        // The query is trimmed, so a query of only spaces applies no text filter.
        var query = (_search.Text ?? "").Trim();
        var filtered = _items.AsEnumerable();
        var filterIndex = _folderFilter.SelectedIndex;
        // For example, index 3 keeps only items in _folderList[1]. The bounds check skips folder
        // filtering if the combo box holds more entries than _folderList. Index 0, or -1 when
        // nothing is selected, applies no folder filter.
        if (filterIndex == 1)
            filtered = filtered.Where(i => i.FolderId is null);
        else if (filterIndex > 1 && filterIndex - 2 < _folderList.Count)
        {
            var folderId = _folderList[filterIndex - 2].Id;
            filtered = filtered.Where(i => i.FolderId == folderId);
        }
        // Case-insensitive match on the title, slug or keywords; an item with null keywords can
        // still match on its title or slug.
        if (!string.IsNullOrEmpty(query))
            filtered = filtered.Where(i =>
                i.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                || i.Slug.Contains(query, StringComparison.OrdinalIgnoreCase)
                || (i.Keywords?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));
        var items = filtered.ToList();
        // The same message shows when filters hide every item, not only when the library is empty.
        if (items.Count == 0)
        {
            _empty.Text = Loc.T("No recordings yet");
            _loading.IsVisible = false;
            _loadingPanel.IsVisible = true;
            return;
        }
        _loadingPanel.IsVisible = false;
        _list.ItemsSource = items;
    }

    private async Task PromptNewFolderAsync()
    {
        var name = await PromptNameAsync();
        // A cancelled dialog returns null and a blank name is also rejected, so neither reaches
        // the server.
        if (string.IsNullOrWhiteSpace(name))
            return;
        try
        {
            // The name is trimmed before it is sent; the refresh afterwards reloads folders, so
            // the filter and move menus include the new folder.
            await _api.CreateFolderAsync(name.Trim());
            await RefreshLibraryAsync();
        }
        catch (Exception ex)
        {
            FileLog.Write("create folder failed: " + ex.Message);
            _status.Text = ex.Message;
        }
    }

    /// <summary>Small themed name dialog via Avalonia — replaces an InputBox VB dependency.</summary>
    private Task<string?> PromptNameAsync()
    {
        // The dialog is not modal; the returned task completes only when the window closes,
        // however it is closed.
        var window = new Window();
        VsUi.Dialog(window, Loc.T("New Folder"), opaque: true);
        var tcs = new TaskCompletionSource<string?>();
        var field = new TextBox { MinWidth = 280, PlaceholderText = Loc.T("New Folder") };
        var create = VsUi.PrimaryButton(Loc.T("Create"));
        var cancel = VsUi.SecondaryButton(Loc.T("Cancel"));
        // Stays null unless Create or Enter is used, so Escape, Cancel or the title bar close all
        // yield null.
        string? result = null;
        create.Click += (_, _) => { result = field.Text; window.Close(); };
        cancel.Click += (_, _) => window.Close();
        window.Content = new Border
        {
            Padding = new Avalonia.Thickness(20, 16),
            Child = new StackPanel
            {
                Spacing = 12,
                Children = { field, VsUi.ButtonRow(cancel, create) },
            },
        };
        window.Opened += (_, _) => field.Focus();
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) window.Close();
            if (e.Key == Key.Enter) { result = field.Text; window.Close(); }
        };
        // TrySetResult keeps the task from faulting if it was somehow completed already.
        window.Closed += (_, _) => tcs.TrySetResult(result);
        window.Show();
        window.Activate();
        return tcs.Task;
    }

    private void FillFolderFilter()
    {
        // The selection is kept by position, not by folder id. It is restored only if still in
        // range; otherwise it falls back to All. For example, index 4 after the folders shrink to
        // one (three entries) resets to 0.
        var selected = _folderFilter.SelectedIndex;
        _folderFilter.Items.Clear();
        _folderFilter.Items.Add(Loc.T("All"));
        _folderFilter.Items.Add(Loc.T("Unfiled"));
        foreach (var folder in _folderList)
            _folderFilter.Items.Add(folder.Name);
        _folderFilter.SelectedIndex = selected >= 0 && selected < _folderFilter.Items.Count
            ? selected : 0;
    }

    /// <summary>
    /// Builds one card: thumbnail, title with meta lines and keywords, action buttons, double-click
    /// to open, and a context menu. Each row captures its own item.
    /// </summary>
    private Control Row(LibraryItem item)
    {
        var copy = VsUi.SecondaryButton(Loc.T("Copy Link"));
        copy.Click += (_, _) => CopyText(item.Url);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center,
            Children = { copy },
        };
        // Images are requests, not captures, so they can't be assigned (server enforces too).
        if (item.IsVideo && item.VideoId is null)
        {
            var review = VsUi.SecondaryButton(Loc.T("Ask who should watch"));
            // This reads _sendingSlug only when the row is built; rows are rebuilt by the
            // RenderList calls around a send.
            review.IsEnabled = _sendingSlug is null;
            review.Click += async (_, _) =>
            {
                if (SendForReview is null) return;
                // Marks the send and re-renders so every review button is disabled during the
                // await. The finally block clears the mark and reloads the library even when the
                // send throws.
                _sendingSlug = item.Slug;
                RenderList();
                try { await SendForReview(item); }
                finally { _sendingSlug = null; await RefreshLibraryAsync(); }
            };
            actions.Children.Add(review);
        }

        var metaLines = new List<string>();
        // A stored length is shown only when it is positive; otherwise the probe below may add a
        // length line later.
        if (item.IsVideo && item.DurationSeconds is { } seconds && seconds > 0)
            metaLines.Add(Loc.T("Length: {duration}", ("duration", FormatDuration(seconds))));
        // The timestamp is converted to local time and shown with the culture's short date and
        // time pattern "g".
        metaLines.Add(Loc.T("Recorded: {when}", ("when", item.CreatedAt.ToLocalTime().ToString("g"))));
        if (item.AssignmentCount > 0)
            metaLines.Add(Loc.T("Sent for review"));
        var meta = new TextBlock
        {
            Text = string.Join("\n", metaLines), FontSize = 12, Opacity = 0.6,
            TextWrapping = TextWrapping.Wrap,
        };
        var texts = new StackPanel
        {
            Spacing = 2, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = item.Title, FontWeight = FontWeight.Medium, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                meta,
            },
        };
        // The probe runs only for videos with no positive stored length and with a media URL; a
        // result is added as the first meta line.
        if (item.IsVideo && (item.DurationSeconds is null or <= 0) && !string.IsNullOrEmpty(item.MediaUrl))
            _ = FillDurationAsync(item.MediaUrl, meta);
        if (!string.IsNullOrEmpty(item.Keywords))
            texts.Children.Add(new TextBlock
            {
                Text = item.Keywords, FontSize = 11, Opacity = 0.45,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            });

        // Actions are docked right first, then the thumbnail docks left by default, and the texts,
        // added last, fill the middle.
        var dock = new DockPanel { Margin = new Avalonia.Thickness(0, 4) };
        DockPanel.SetDock(actions, Dock.Right);
        dock.Children.Add(actions);
        dock.Children.Add(Thumb(item));
        dock.Children.Add(texts);
        var card = new Border
        {
            Padding = new Avalonia.Thickness(6),
            CornerRadius = new CornerRadius(8),
            Child = dock,
        };
        // A double-click anywhere on the card opens the item's URL.
        card.PointerPressed += (_, e) =>
        {
            if (e.ClickCount == 2)
                OpenUrl(item.Url);
        };
        var menu = new MenuFlyout();
        menu.Items.Add(FlyoutItem(Loc.T("Copy Link"), () => CopyText(item.Url)));
        menu.Items.Add(FlyoutItem(Loc.T("Open in Browser"), () => OpenUrl(item.Url)));
        if (item.IsVideo && item.VideoId is null)
            menu.Items.Add(FlyoutItem(Loc.T("Ask who should watch"), () =>
            {
                if (SendForReview is not null)
                    _ = SendForReview(item);
            }));
        // "No folder" passes null; there is one entry for each folder in _folderList as it was
        // when the row was built.
        var moveRoot = new MenuItem { Header = Loc.T("Move to folder") };
        moveRoot.Items.Add(FlyoutItem(Loc.T("No folder"), () => _ = MoveItemAsync(item, null)));
        foreach (var folder in _folderList)
        {
            moveRoot.Items.Add(FlyoutItem(folder.Name, () => _ = MoveItemAsync(item, folder.Id)));
        }
        menu.Items.Add(moveRoot);
        card.ContextFlyout = menu;
        return card;
    }

    private Control Thumb(LibraryItem item)
    {
        // The frame has a fixed 88 by 50 size and clips to its bounds, so a loaded image with
        // UniformToFill is cropped rather than stretched.
        var frame = new Border
        {
            Width = 88, Height = 50,
            Margin = new Avalonia.Thickness(0, 0, 10, 0),
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.FromRgb(24, 24, 26)),
            ClipToBounds = true,
            Child = VsTheme.Icon(item.IsVideo ? "\uE768" : "\uE722", 14),
        };
        // Centers the placeholder icon, which stays until a thumbnail loads and stays for good if
        // the load fails.
        if (frame.Child is Control placeholder)
        {
            placeholder.HorizontalAlignment = HorizontalAlignment.Center;
            placeholder.VerticalAlignment = VerticalAlignment.Center;
        }
        // Items with no thumbnail URL keep the placeholder and start no download.
        if (!string.IsNullOrEmpty(item.ThumbUrl))
            _ = LoadThumbAsync(frame, item.ThumbUrl);
        return frame;
    }

    private async Task LoadThumbAsync(Border frame, string url)
    {
        // At most four downloads run at once; the finally block releases the slot on every path.
        await _thumbGate.WaitAsync();
        try
        {
            using var response = await _thumbs.GetAsync(url);
            // A non-success status throws into the catch, which logs it; the frame keeps its
            // placeholder.
            response.EnsureSuccessStatusCode();
            using (var net = await response.Content.ReadAsStreamAsync())
            {
                // Decode from a buffered copy — the network stream isn't seekable.
                using var ms = new MemoryStream();
                await net.CopyToAsync(ms);
                ms.Position = 0;
                // The bitmap is decoded off the UI thread, and only the swap into the frame is
                // marshalled to it.
                var bmp = new Bitmap(ms);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // By the time the download finishes, the row may have been dropped by a
                    // re-render. An image is only set on a frame that is still in the visual tree;
                    // a dropped row's bitmap is released.
                    if (!frame.IsAttachedToVisualTree()) { bmp.Dispose(); return; }
                    frame.Child = new Image { Source = bmp, Stretch = Avalonia.Media.Stretch.UniformToFill };
                });
            }
        }
        catch (Exception ex)
        {
            FileLog.Write("thumb failed: " + ex.Message);
        }
        finally
        {
            _thumbGate.Release();
        }
    }

    // Opens the media headlessly and reports its duration back into the row's meta block.
    private async Task FillDurationAsync(string mediaUrl, TextBlock meta)
    {
        // Waits for the single probe slot; it is released in the finally block, including after a
        // timeout.
        await _durationGate.WaitAsync();
        try
        {
            // Disposed on every path, a timeout or a failed source included.
            using var player = new Windows.Media.Playback.MediaPlayer { AutoPlay = false };
            // Completes with the natural duration when the media opens, or with null when opening
            // fails.
            var opened = new TaskCompletionSource<TimeSpan?>();
            player.MediaOpened += (_, _) => opened.TrySetResult(player.PlaybackSession.NaturalDuration);
            player.MediaFailed += (_, _) => opened.TrySetResult(null);
            player.Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(mediaUrl));
            // After 8 seconds WaitAsync throws a TimeoutException, which is logged, and no length
            // line is written.
            var duration = await opened.Task.WaitAsync(TimeSpan.FromSeconds(8));
            player.Dispose();
            // A null or zero duration writes nothing.
            if (duration is not { TotalSeconds: > 0 } d)
                return;
            // Fractional seconds are truncated, so 94.9 seconds shows as 1:34.
            var line = Loc.T("Length: {duration}", ("duration", FormatDuration((int)d.TotalSeconds)));
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Adds the line only when the meta text does not yet contain "Length:", so a
                // length already shown there is not repeated.
                var existing = meta.Text ?? "";
                if (!existing.Contains("Length:", StringComparison.Ordinal))
                    meta.Text = line + "\n" + existing;
            });
        }
        catch (Exception ex)
        {
            FileLog.Write("duration probe failed: " + ex.Message);
        }
        finally
        {
            _durationGate.Release();
        }
    }

    /// <summary>
    /// Under an hour the format is m:ss, otherwise h:mm:ss: 75 gives "1:15", 605 gives "10:05", and
    /// 3725 gives "1:02:05" (3725 / 3600 = 1, 3725 / 60 % 60 = 2, 3725 % 60 = 5).
    /// </summary>
    private static string FormatDuration(int seconds) =>
        seconds < 3600
            ? $"{seconds / 60}:{seconds % 60:D2}"
            : $"{seconds / 3600}:{seconds / 60 % 60:D2}:{seconds % 60:D2}";

    private async Task MoveItemAsync(LibraryItem item, int? folderId)
    {
        try
        {
            // A null folderId moves the item out of any folder; the refresh afterwards shows the
            // new placement.
            await _api.SetCaptureFolderAsync(item.Slug, folderId);
            await RefreshLibraryAsync();
        }
        catch (Exception ex)
        {
            FileLog.Write("move folder failed: " + ex.Message);
            _status.Text = ex.Message;
        }
    }

    private static MenuItem FlyoutItem(string header, Action onClick)
    {
        var item = new MenuItem { Header = header };
        // Wraps a plain Action so menu entries can be built inline without handling event
        // arguments.
        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>The path of a dragged single .mp4/.m4v/.webm, if that's what was dropped.</summary>
    private static string? DroppedVideo(DragEventArgs e)
    {
        // Only the first dropped file is checked; an item with no local path yields null and is
        // rejected.
        var path = e.DataTransfer.TryGetFiles()?.FirstOrDefault()?.TryGetLocalPath();
        if (path is null)
            return null;
        // The extension is lowercased, so ".MP4" is accepted too.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".mp4" or ".m4v" or ".webm" ? path : null;
    }

    private void CopyText(string text)
    {
        // A clipboard failure is only logged; nothing is shown to the user.
        try { System.Windows.Forms.Clipboard.SetText(text); }
        catch (Exception ex) { FileLog.Write("clipboard failed: " + ex.Message); }
    }

    private static void OpenUrl(string url)
    {
        // Launches explorer.exe with the URL as its only argument.
        System.Diagnostics.Process.Start("explorer.exe", url);
    }
}
