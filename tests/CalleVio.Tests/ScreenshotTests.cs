/*
 * Exercises screenshot capture and the annotation editor, mostly by calling private members
 * through reflection and clicking toolbar buttons. While the modal AnnotationForm.Annotate call
 * runs, a Windows Forms timer drives the editor. The editor test draws two boxes, undoes the
 * second, types a label and uploads. It then checks pixels in the saved file at points scaled from
 * editor coordinates to image pixels; a second run cancels and checks that the file bytes are
 * unchanged. Other tests cover capture to a bare file name, right-click cancelling of region
 * selection, and persisting the screenshot delay through Settings.
 */
using System.Drawing;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using CalleVio.Win;

namespace CalleVio.Tests;

public class ScreenshotTests
{
    /// <summary>
    /// Reaches the private instance fields and methods that the tests call directly instead of
    /// going through real input.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// The box colour, picked by matching a toolbar button's background; all comparisons go through
    /// ToArgb because Color equality also compares how a colour was named.
    /// </summary>
    private static readonly Color Green = Color.FromArgb(0x43, 0xA0, 0x47);

    [Fact]
    public void Upload_flattens_the_marks_at_the_images_own_resolution_and_cancel_leaves_the_file()
    {
        var path = Path.Combine(TestHome.Root, "shot.png");
        using (var image = new Bitmap(2000, 1000))
        {
            using (var g = Graphics.FromImage(image)) g.Clear(Color.White);
            image.Save(path);
        }
        float scale = 0;
        bool undoFits = false;
        // Starts as MessageProcessed so that the assertion below fails if the callback never
        // reaches the Enter step.
        var enter = PreProcessControlState.MessageProcessed;
        Assert.True(Annotate(path, form =>
        {
            // Image pixels per editor display pixel: if the editor showed the 2000-wide image at
            // 1000 wide, scale is 2, and canvas point (200,100) maps to image pixel (400,200).
            scale = 2000 / ((SizeF)typeof(AnnotationForm).GetField("_displaySize", Private)!.GetValue(form)).Width;
            Click(form, b => b.Text == "Box");
            Click(form, b => b.BackColor.ToArgb() == Green.ToArgb());
            // The first box spans canvas 100,100 to 300,200; the second, from 400 to 500, is the
            // one Undo then removes.
            Drag(form, 100, 100, 300, 200);
            Drag(form, 400, 100, 500, 200);
            Click(form, b => b.Text == "Undo");
            // Enter in a label being typed commits the label; it must not accept the editor.
            Click(form, b => b.Text == "Text");
            // A zero-length drag with the Text tool opens the label text box at 600,300.
            Drag(form, 600, 300, 600, 300);
            var label = All(form).OfType<TextBox>().Single();
            // 0x100 is WM_KEYDOWN; PreProcessControlMessage runs the key through the control's
            // pre-processing as the message loop would.
            var keyDown = Message.Create(label.Handle, 0x100, (IntPtr)Keys.Enter, IntPtr.Zero);
            enter = label.PreProcessControlMessage(ref keyDown);
            Click(form, b => b.Text == "Upload");
        }));
        // MessageNeeded means the label text box keeps Enter rather than letting the form treat it
        // as its accept key.
        Assert.Equal(PreProcessControlState.MessageNeeded, enter);
        Assert.True(scale > 1);   // the editor showed the image shrunk
        using (var saved = new Bitmap(path))
        {
            Assert.Equal(new Size(2000, 1000), saved.Size);
            // Canvas point (200,100) lies on the top edge of the kept box, so it must be green in
            // the full-resolution image.
            Assert.Equal(Green.ToArgb(), saved.GetPixel((int)(200 * scale), (int)(100 * scale)).ToArgb());
            // The point inside the box stays white, so the box is drawn as an outline only.
            Assert.Equal(Color.White.ToArgb(), saved.GetPixel((int)(200 * scale), (int)(150 * scale)).ToArgb());
            // This point lies on the top edge of the undone box; white there shows that Undo
            // removed it before flattening.
            Assert.Equal(Color.White.ToArgb(), saved.GetPixel((int)(450 * scale), (int)(100 * scale)).ToArgb());
        }

        // A narrow shot: the toolbar still fits Undo (not wrapped under its edge); Cancel leaves the file.
        using (var small = new Bitmap(300, 150)) small.Save(path);
        // The bytes are read before the cancelled session so that any rewrite of the file, even an
        // identical-looking one, would be caught.
        var before = File.ReadAllBytes(path);
        Assert.False(Annotate(path, form =>
        {
            var undo = All(form).OfType<Button>().First(b => b.Text == "Undo");
            // Undo's bottom edge inside its parent shows that a 300-pixel-wide image still leaves
            // room for the toolbar row.
            undoFits = undo.Bottom <= undo.Parent!.Height;
            Drag(form, 10, 10, 90, 90);
            Click(form, b => b.Text == "Cancel");
        }));
        Assert.True(undoFits);
        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public void A_screenshot_saved_under_a_plain_file_name_lands_in_the_current_folder()
    {
        var was = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(TestHome.Root, "cwd")).FullName;
        // Capture gets only a file name, and the file is looked for under the temporary cwd
        // folder; the finally block restores the directory even if capture throws.
        try { ScreenshotService.Capture(new Rectangle(0, 0, 20, 10), "plain.png"); }
        finally { Environment.CurrentDirectory = was; }
        using var saved = new Bitmap(Path.Combine(TestHome.Root, "cwd", "plain.png"));
        Assert.Equal(new Size(20, 10), saved.Size);
    }

    [Fact]
    public async Task A_right_click_cancels_the_selection_on_its_release_not_its_press()
    {
        // The overlay is taken as the last open form, the one SelectAsync just showed.
        var pending = RegionSelector.SelectAsync();   // no mouse hook here: the overlay's own clicks
        var overlay = Application.OpenForms.Cast<Form>().Last();
        var right = new MouseEventArgs(MouseButtons.Right, 1, 50, 50, 0);
        // OnMouseDown is protected on Control, so it is invoked through reflection with a
        // right-button event.
        typeof(Control).GetMethod("OnMouseDown", Private)!.Invoke(overlay, new object[] { right });
        Assert.False(pending.IsCompleted);   // closed on the press, Mono never sees the release
        typeof(Control).GetMethod("OnMouseUp", Private)!.Invoke(overlay, new object[] { right });
        Assert.True(overlay.IsDisposed);
        // A cancelled selection completes with null rather than a rectangle.
        Assert.Null(await pending);
    }

    [Theory]
    [InlineData(10, 10)]
    [InlineData(0, 3)]
    public void A_used_delay_is_remembered_in_settings_json(int used, int remembered)
    {
        // Created without running its constructor, so no tray icon or hotkeys exist; only
        // _settings is set before the call.
        var tray = (TrayContext)FormatterServices.GetUninitializedObject(typeof(TrayContext));
        var settings = Settings.Load();
        // The stored delay starts at 3: a used delay of 10 is remembered as 10, while a used delay
        // of 0 leaves 3 in place.
        settings.ScreenshotDelaySeconds = 3;
        settings.Save();
        typeof(TrayContext).GetField("_settings", Private)!.SetValue(tray, settings);
        typeof(TrayContext).GetMethod("RememberScreenshotDelay", Private)!.Invoke(tray, new object[] { used });
        Assert.Equal(remembered, Settings.Load().ScreenshotDelaySeconds);
    }

    /// <summary>Runs the editor on the file; drive acts on it once it shows.</summary>
    private static bool Annotate(string path, Action<AnnotationForm> drive)
    {
        // Holds an exception from the timer callback so that it is rethrown on the test's own path
        // once the modal call returns.
        Exception? error = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Polls every 50 ms until an AnnotationForm is open and visible; until then the tick
            // does nothing.
            if (Application.OpenForms.OfType<AnnotationForm>().FirstOrDefault() is not { Visible: true } form) return;
            // Stopped before driving, so that drive runs once even though its clicks pump messages
            // and further ticks could fire.
            timer.Stop();
            try { drive(form); }
            catch (Exception e) { error = e; form.Close(); }
        };
        timer.Start();
        // Blocks until the editor closes; the result is true when it was accepted and false on
        // Cancel.
        var accepted = AnnotationForm.Annotate(path, "Upload");
        if (error != null) throw error;
        return accepted;
    }

    /// <summary>
    /// Depth-first walk that yields each control before its children, so nested toolbars and text
    /// boxes are found.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>
    /// First throws if no button matches, which fails the test at the missing button.
    /// </summary>
    private static void Click(Form form, Func<Button, bool> which) => All(form).OfType<Button>().First(which).PerformClick();

    private static void Drag(AnnotationForm form, int x1, int y1, int x2, int y2)
    {
        // Calls the canvas handlers with a null sender and no move events in between, so a tool
        // sees only the press and release points.
        typeof(AnnotationForm).GetMethod("CanvasMouseDown", Private)!.Invoke(form, new object?[] { null, new MouseEventArgs(MouseButtons.Left, 1, x1, y1, 0) });
        typeof(AnnotationForm).GetMethod("CanvasMouseUp", Private)!.Invoke(form, new object?[] { null, new MouseEventArgs(MouseButtons.Left, 1, x2, y2, 0) });
    }
}
