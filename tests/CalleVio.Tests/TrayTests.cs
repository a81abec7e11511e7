/*
 * Covers tray-side pieces: global hotkey registration under X11 with recovery after a conflict,
 * the launch-at-login Run entry, edge dragging of RegionShareFrame, and Avalonia dispatching
 * inside a Windows Forms modal dialog. It also covers the viewer and quiz picker windows and the
 * update service's guards. The Avalonia tests run their bodies on the shared UI thread through
 * UiThread.Run and read private fields by reflection. The hotkey test opens its own X display
 * connections through P/Invoke, to hold a key grab and to send synthetic key events.
 */
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Av = Avalonia.Controls;
using CalleVio.Win;
using CalleVio.Win.Ui;
using Microsoft.Win32;
using static CalleVio.Win.HotKeyWindow;

namespace CalleVio.Tests;

public class TrayTests
{
    [Fact]
    public void A_combo_another_client_holds_is_reported_recovered_once_released_and_then_reaches_its_action()
    {
        // A second X connection grabs Alt+Shift+5 on the root window, the default Screenshot
        // combo, so the program's own registration collides with it.
        var other = XOpenDisplay(null);
        XGrabKey(other, XKeysymToKeycode(other, (IntPtr)'5'), ShiftMask | Mod1Mask, XDefaultRootWindow(other), false, 1, 1);
        XSync(other, false);
        using var window = new HotKeyWindow();
        HotKeyAction? pressed = null;
        window.HotKeyPressed += a => pressed = a;

        // Registering the defaults reports Screenshot as the only failed action.
        Assert.Equal(HotKeyAction.Screenshot, Assert.Single(window.Register(HotKeyCombos.FromSettings(new Settings()))));
        // While the other connection still holds the grab, retrying fails again and reports
        // nothing recovered.
        Assert.Empty(window.RetryFailed());
        // Closing the connection releases its grabs, so the next retry succeeds.
        XCloseDisplay(other);
        Assert.Equal(HotKeyAction.Screenshot, Assert.Single(window.RetryFailed()));
        Assert.Empty(window.Failed);

        var keyboard = XOpenDisplay(null);
        // 0xffe9 and 0xffe1 are the left Alt and left Shift keysyms; keys are pressed in order and
        // released in reverse.
        var keys = new[] { 0xffe9, 0xffe1, '5' }.Select(k => XKeysymToKeycode(keyboard, (IntPtr)k)).ToArray();
        foreach (var k in keys) XTestFakeKeyEvent(keyboard, k, true, 0);
        foreach (var k in Enumerable.Reverse(keys)) XTestFakeKeyEvent(keyboard, k, false, 0);
        XSync(keyboard, false);
        XCloseDisplay(keyboard);
        // Pumps Windows Forms messages for up to 5 seconds until the hotkey handler records an
        // action.
        for (var until = DateTime.UtcNow.AddSeconds(5); pressed is null && DateTime.UtcNow < until; Thread.Sleep(20)) Application.DoEvents();
        Assert.Equal(HotKeyAction.Screenshot, pressed);
    }

    [Fact]
    public void Launch_at_login_writes_the_quoted_program_and_removes_it()
    {
        var was = LoginLaunch.IsEnabled();
        try
        {
            LoginLaunch.SetEnabled(true);
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal($"\"{Application.ExecutablePath}\"", key!.GetValue("CalleVio"));
            Assert.True(LoginLaunch.IsEnabled());
            LoginLaunch.SetEnabled(false);
            Assert.False(LoginLaunch.IsEnabled());
        }
        finally { LoginLaunch.SetEnabled(was); }
    }

    [Theory]
    [InlineData("Top", 30, -20, 130, 80, 400, 300)]
    [InlineData("Right", 50, 70, 100, 100, 450, 300)]
    [InlineData("Bottom", 0, -290, 100, 100, 400, 80)]
    public void Dragging_the_top_edge_moves_the_shared_area_and_the_far_edges_resize_it(string side, int dx, int dy, int x, int y, int w, int h)
    {
        var sides = typeof(RegionShareFrame).GetNestedType("Side", BindingFlags.NonPublic)!;
        var dragged = typeof(RegionShareFrame).GetMethod("Dragged", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Dragged takes the start area, a side and an offset: Top moves the whole area, and Right
        // only widens it, ignoring dy.
        var area = dragged.Invoke(null, new[] { new Rectangle(100, 100, 400, 300), Enum.Parse(sides, side), new Size(dx, dy) });
        Assert.Equal(new Rectangle(x, y, w, h), area);
    }

    [Fact]
    public void Avalonia_keeps_running_inside_a_modal_dialog_that_one_of_its_handlers_opened()
    {
        // The body runs on the Avalonia UI thread; the Avalonia callback posted from Shown can
        // close the dialog only if Avalonia dispatches while ShowDialog's loop runs.
        var closedBy = UiThread.Run(() =>   // as the flyout's "Upload Video File…" row opens its file dialog
        {
            string? by = null;
            using var dialog = new Form();
            using var giveUp = new System.Windows.Forms.Timer { Interval = 3000 };
            // The timer closes the dialog after 3 seconds otherwise; ??= keeps whichever closer
            // came first.
            giveUp.Tick += (_, _) => { by ??= "timeout"; dialog.Close(); };
            giveUp.Start();
            dialog.Shown += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => { by ??= "Avalonia"; dialog.Close(); });
            dialog.ShowDialog();
            return Task.FromResult(by);
        });
        Assert.Equal("Avalonia", closedBy);
    }

    [Fact]
    public void The_picker_shows_the_question_count_with_the_quiz_and_no_results_of_an_older_query()
    {
        var ana = new DirectoryUser(Guid.NewGuid(), "Ana Calderón", "ana.calderon@northwind.example");
        var late = new TaskCompletionSource<List<DirectoryUser>>();
        // The search function answers "an" at once and any other query with a task completed only
        // later by the test.
        var (countShown, staleAfterTyping, staleAfterLateReply) = UiThread.Run(async () =>
        {
            var picker = new ViewerPickerWindow(q => q == "an" ? Task.FromResult(new List<DirectoryUser> { ana }) : late.Task,
                () => Task.FromResult(new List<VideoGroup>()), "Demo");
            ((Av.CheckBox)Field(picker, "_askQuiz")).IsChecked = true;
            var count = (Av.ComboBox)Field(picker, "_questionCount");
            var search = (Av.TextBox)Field(picker, "_search");
            var results = (Av.ListBox)Field(picker, "_results");
            search.Text = "an";
            // The search for "an" fills the results with the one directory user.
            await Search(picker);
            search.Text = "hana";   // typed on; Enter now must not find Ana on top
            await Settle();
            // After typing on, the old results must already be gone, so Enter cannot pick a user
            // from the previous query.
            var stale = results.Items.Count;
            var pending = Search(picker);
            search.Text = "hanako";
            await Settle();
            // The reply for the earlier query arrives after the text changed again, so the picker
            // must discard it.
            late.SetResult([ana]);   // the reply for "hana" arrives after the text moved on
            await pending;
            return (count.IsVisible && count.Parent is not null, stale, results.Items.Count);
        });
        Assert.True(countShown);
        Assert.Equal(0, staleAfterTyping);
        Assert.Equal(0, staleAfterLateReply);
    }

    [Fact]
    public void An_own_question_keeps_the_marked_choice_when_an_earlier_one_is_blank()
    {
        var draft = UiThread.Run(() =>
        {
            var quiz = new QuizPickerWindow(new ApiClient(new AuthService()), 1);
            var panel = (Av.StackPanel)Field(quiz, "_customPanel");
            // Text box 0 is the question and 1 to 4 are the choices; box 2 is left blank.
            var boxes = panel.Children.OfType<Av.TextBox>().ToArray();
            boxes[0].Text = "Which colour is the sky?";
            boxes[1].Text = "Green";
            boxes[3].Text = "Blue";
            boxes[4].Text = "Red";
            // Index 2 marks the third choice, "Blue", which becomes index 1 once the blank choice
            // is dropped.
            panel.Children.OfType<Av.ComboBox>().Single().SelectedIndex = 2;   // "Choice 3 is correct", Choice 2 blank
            // Raises Click on the panel's only button, which adds the draft to the custom list.
            panel.Children.OfType<Av.Button>().Single().RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Av.Button.ClickEvent));
            return Task.FromResult(((List<QuizDraft>)Field(quiz, "_custom")).Single());
        });
        Assert.Equal(new[] { "Green", "Blue", "Red" }, draft.Options);
        Assert.Equal(1, draft.CorrectIndex);
    }

    private static object Field(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    private static Task Search(ViewerPickerWindow picker) =>
        (Task)typeof(ViewerPickerWindow).GetMethod("SearchAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(picker, null)!;

    /// <summary>
    /// An empty Background-priority invoke completes only after work queued at higher priority,
    /// such as handlers triggered by text changes, has run.
    /// </summary>
    private static async Task Settle() => await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);

    [Fact]
    public async Task A_build_not_installed_by_the_installer_is_not_updated_and_a_running_check_says_busy()
    {
        Velopack.VelopackApp.Build().Run();   // as Program.Main does first
        var updates = new UpdateService();
        // A test build is not installed through the update installer, so the check reports
        // NotInstalled.
        Assert.Equal(UpdateCheckOutcome.NotInstalled, await updates.CheckAsync());
        Assert.False(updates.IsChecking);
        // Setting _checking to 1 makes the service look as if a check were already running.
        typeof(UpdateService).GetField("_checking", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(updates, 1);
        Assert.Equal(UpdateCheckOutcome.Busy, await updates.CheckAsync());
    }

    /// <summary>
    /// Xlib modifier masks for Shift and Mod1, which the grab uses for Alt.
    /// </summary>
    private const uint ShiftMask = 1, Mod1Mask = 8;
    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string? name);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
    [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
    [DllImport("libX11.so.6")] private static extern int XGrabKey(IntPtr display, int keycode, uint modifiers, IntPtr window, bool ownerEvents, int pointerMode, int keyboardMode);
    [DllImport("libX11.so.6")] private static extern int XSync(IntPtr display, bool discard);
    /// <summary>
    /// XTest sends synthetic key events that reach global key grabs as if typed.
    /// </summary>
    [DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, ulong delay);
}
