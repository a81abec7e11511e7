/*
 * Loads a PNG into an in-memory copy, shows it in a modal editor scaled to fit the primary screen,
 * and collects vector marks in display coordinates. Mouse handlers build shapes in a draft and the
 * text box builds labels; each becomes an entry in the annotation list once finished. The single
 * Draw routine renders that list twice: at scale 1 on every paint, and scaled up to image pixels
 * in Flatten when the user accepts. Any label still being typed is committed before a tool change,
 * a new shape, a new label or Accept, so it is never lost or drawn twice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace CalleVio.Win;

/// <summary>
/// The privacy editor that runs before any captured diagnostic image leaves
/// the machine: a device screenshot or an extracted video frame. Red, orange
/// and yellow arrows, boxes, ovals and text over the image; undo; then Accept
/// (the diagnostic send continues) or Cancel (nothing is captured or sent).
/// Annotations are vector until accepted and flattened with GDI at the
/// image's own resolution, so nothing needs a third-party imaging library.
/// </summary>
internal sealed class AnnotationForm : Form
{
    /// <summary>
    /// Tool.ToString() also supplies each toolbar button's caption, so renaming a member renames
    /// its button.
    /// </summary>
    private enum Tool { Arrow, Box, Oval, Text }

    /// <summary>
    /// Start and End are display-space points clamped to the image. A text label uses Start as its
    /// top-left anchor, with End equal to it. Text stays empty for the shape tools.
    /// </summary>
    private sealed class Annotation
    {
        public Tool Tool;
        public PointF Start, End;
        public Color Color;
        public string Text = "";
    }

    // Red, orange and yellow first, then green, blue, black and white.
    private static readonly Color[] Palette =
    {
        Color.FromArgb(0xE5, 0x39, 0x35), Color.FromArgb(0xF5, 0x7C, 0x00),
        Color.FromArgb(0xFD, 0xD8, 0x35), Color.FromArgb(0x43, 0xA0, 0x47),
        Color.FromArgb(0x1E, 0x88, 0xE5), Color.Black, Color.White,
    };

    /// <summary>
    /// Sizes at display scale. Draw multiplies both by sizeScale, so they grow with the image in
    /// Flatten.
    /// </summary>
    private const float StrokeWidth = 3;
    private const float TextSize = 16;

    /// <summary>
    /// Drawn in insertion order, so later marks paint over earlier ones. Undo pops from the end.
    /// </summary>
    private readonly List<Annotation> _annotations = new();
    private readonly Bitmap _image;
    /// <summary>
    /// The image size times the fit factor computed in the constructor. All annotation coordinates
    /// live in this space.
    /// </summary>
    private readonly SizeF _displaySize;
    private readonly float _dpiScale;
    private readonly Panel _canvas;
    private readonly TextBox _textEntry;
    private Tool _tool = Tool.Arrow;
    private Color _color = Palette[0];
    /// <summary>
    /// Kept out of _annotations until mouse-up, where it is either appended or dropped.
    /// </summary>
    private Annotation? _draft;        // while dragging an arrow/box/oval
    private Annotation? _editingText;  // while typing a text label
    private readonly List<Button> _toolButtons = new();
    private readonly List<Button> _colorButtons = new();

    // Mono's Windows Forms has neither of these and does no DPI scaling: one device pixel per logical one.
    private new int DeviceDpi => 96;
    private new int LogicalToDeviceUnits(int value) => value;

    /// <summary>Annotate the saved PNG in place. True only when Accept was
    /// chosen, so a cancelled editor halts the send.</summary>
    public static bool Annotate(string path, string confirmText)
    {
        // Copy the pixels so the file isn't locked while it's open here.
        Bitmap image;
        // Decoding from a stream that is closed right after, then copying via new Bitmap(decoded),
        // leaves no handle on the file, so Save can overwrite it later.
        using (var stream = File.OpenRead(path))
        using (var decoded = new Bitmap(stream))
        {
            image = new Bitmap(decoded);
            // Mono's copy has no resolution (0 dpi), which Flatten's SetResolution rejects.
            image.SetResolution(decoded.HorizontalResolution, decoded.VerticalResolution);
        }

        using (image)
        using (var form = new AnnotationForm(image, confirmText))
        {
            // Cancel returns false. Accept with no marks returns true without rewriting the file.
            // Only Accept with at least one mark reaches the flatten-and-save path.
            if (form.ShowDialog() != DialogResult.OK || form._annotations.Count == 0)
            {
                return form.DialogResult == DialogResult.OK;
            }

            // Overwrites the original path as PNG at the image's own pixel size. The flattened
            // copy is disposed once saved.
            using var flattened = form.Flatten(image);
            flattened.Save(path, ImageFormat.Png);
            return true;
        }
    }

    private AnnotationForm(Bitmap image, string confirmText)
    {
        _image = image;
        // Everything below is sized in physical pixels for this monitor.
        _dpiScale = DeviceDpi / 96f;

        // Fit the user's screen: image at most 85% of the working area.
        var area = Screen.PrimaryScreen?.WorkingArea.Size ?? new Size(1600, 900);
        // The factor is capped at 1, so small images are never enlarged. The 96 px are reserved
        // for the two bars. Example: a 1920x1080 working area and a 3000x2000 image give 1632/3000
        // = 0.544 and (918-96)/2000 = 0.411, so the scale is 0.411 and the display size is
        // 1233x822.
        var scale = Math.Min(1f, Math.Min(
            area.Width * 0.85f / image.Width,
            (area.Height * 0.85f - 96) / image.Height));
        _displaySize = new SizeF(image.Width * scale, image.Height * scale);

        Text = "Annotate Screenshot";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(32, 38, 42);
        KeyPreview = true;

        // --- Toolbar ---
        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = LogicalToDeviceUnits(44),
            Padding = new Padding(
                LogicalToDeviceUnits(8), LogicalToDeviceUnits(7), LogicalToDeviceUnits(8), 0),
            BackColor = Color.FromArgb(42, 49, 54),
        };
        // Each button's Tag holds its Tool so SelectTool can highlight the match. The lambda
        // captures the per-iteration variable, so each button selects its own tool.
        foreach (var tool in new[] { Tool.Arrow, Tool.Box, Tool.Oval, Tool.Text })
        {
            var button = new Button
            {
                Text = tool.ToString(),
                Width = LogicalToDeviceUnits(58),
                Height = LogicalToDeviceUnits(30),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                Tag = tool,
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(74, 85, 92);
            button.Click += (_, _) => SelectTool(tool);
            _toolButtons.Add(button);
            toolbar.Controls.Add(button);
        }

        // A fixed-width blank label spaces the tool group from the swatches.
        toolbar.Controls.Add(new Label { Width = LogicalToDeviceUnits(10) });
        // Each swatch's Tag holds its Color, which SelectColor compares to mark the current choice
        // with a thick white border.
        foreach (var color in Palette)
        {
            var swatch = new Button
            {
                Width = LogicalToDeviceUnits(26),
                Height = LogicalToDeviceUnits(26),
                FlatStyle = FlatStyle.Flat,
                BackColor = color,
                Tag = color,
                Margin = new Padding(2, 2, 2, 0),
            };
            swatch.FlatAppearance.BorderColor = Color.FromArgb(74, 85, 92);
            swatch.Click += (_, _) => SelectColor(color);
            _colorButtons.Add(swatch);
            toolbar.Controls.Add(swatch);
        }

        toolbar.Controls.Add(new Label { Width = 10 });
        var undo = new Button
        {
            Text = "Undo",
            Width = LogicalToDeviceUnits(58),
            Height = LogicalToDeviceUnits(30),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
        };
        undo.FlatAppearance.BorderColor = Color.FromArgb(74, 85, 92);
        undo.Click += (_, _) => Undo();
        toolbar.Controls.Add(undo);

        // --- Footer: confirm / cancel ---
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = LogicalToDeviceUnits(46),
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(LogicalToDeviceUnits(8)),
            BackColor = Color.FromArgb(42, 49, 54),
        };
        // DialogResult.OK closes the dialog with OK. The Click handler first commits a label still
        // being typed, so it is in _annotations when Annotate checks the count.
        var send = new Button
        {
            Text = confirmText,
            Width = LogicalToDeviceUnits(96),
            Height = LogicalToDeviceUnits(30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(30, 136, 229),
            ForeColor = Color.White,
            DialogResult = DialogResult.OK,
        };
        send.Click += (_, _) => CommitTextEdit();
        var cancel = new Button
        {
            Text = "Cancel",
            Width = LogicalToDeviceUnits(82),
            Height = LogicalToDeviceUnits(30),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            DialogResult = DialogResult.Cancel,
        };
        footer.Controls.Add(send);
        footer.Controls.Add(cancel);
        AcceptButton = send;  // Enter commits a pending text annotation first
        CancelButton = cancel;

        // --- Canvas ---
        _canvas = new DoubleBufferedPanel
        {
            Dock = DockStyle.Fill,
            Cursor = Cursors.Cross,
        };
        _canvas.Paint += CanvasPaint;
        _canvas.MouseDown += CanvasMouseDown;
        _canvas.MouseMove += CanvasMouseMove;
        _canvas.MouseUp += CanvasMouseUp;

        // A child of the canvas, placed at the click point in display coordinates. Its pixel font
        // uses the same TextSize as Draw at scale 1, so typed text looks like the finished label.
        _textEntry = new TextBox
        {
            Visible = false,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(32, 38, 42),
            Font = new Font(SystemFonts.DefaultFont.FontFamily,
                            TextSize * _dpiScale, FontStyle.Bold, GraphicsUnit.Pixel),
        };
        // Without this the form's Accept/Cancel buttons take Enter and Escape before KeyDown sees them.
        _textEntry.PreviewKeyDown += (_, e) => e.IsInputKey |= e.KeyCode is Keys.Enter or Keys.Escape;
        // Enter keeps the label and Escape discards it. SuppressKeyPress stops the key from also
        // reaching the text box.
        _textEntry.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitTextEdit(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; CancelTextEdit(); }
        };
        // Clicking a toolbar button or elsewhere keeps what was typed rather than losing it.
        _textEntry.LostFocus += (_, _) => CommitTextEdit();
        _canvas.Controls.Add(_textEntry);

        // The Fill canvas is added before the docked bars, so the Top and Bottom bars claim their
        // strips and the canvas fills what remains.
        Controls.Add(_canvas);
        Controls.Add(toolbar);
        Controls.Add(footer);
        // The width never drops below 600 logical px, so the toolbar (578 px with its margins) has
        // room even for narrow images. The height is image plus both bars.
        ClientSize = new Size(
            Math.Max((int)_displaySize.Width, LogicalToDeviceUnits(600)),
            (int)_displaySize.Height + toolbar.Height + footer.Height);

        // Sets the initial highlight state of both button groups to match the default field
        // values.
        SelectTool(Tool.Arrow);
        SelectColor(Palette[0]);
    }

    /// <summary>
    /// Handled at form level, so Ctrl+Z works even while the text box has focus; Undo then discards
    /// the label being typed.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.Z))
        {
            Undo();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// A pending label is committed first, so it keeps the tool and color it was begun with.
    /// </summary>
    private void SelectTool(Tool tool)
    {
        CommitTextEdit();
        _tool = tool;
        foreach (var button in _toolButtons)
        {
            button.BackColor = Equals(button.Tag, tool) ? Color.FromArgb(30, 136, 229) : Color.FromArgb(42, 49, 54);
        }
    }

    /// <summary>
    /// Also recolors a label being typed, so a swatch click while typing applies to that label.
    /// </summary>
    private void SelectColor(Color color)
    {
        _color = color;
        if (_editingText != null)
        {
            _editingText.Color = color;
            _textEntry.ForeColor = color;
        }
        foreach (var swatch in _colorButtons)
        {
            swatch.FlatAppearance.BorderSize = Equals(swatch.Tag, color) ? 3 : 1;
            swatch.FlatAppearance.BorderColor = Equals(swatch.Tag, color) ? Color.White : Color.FromArgb(74, 85, 92);
        }
    }

    private void Undo()
    {
        // A label still being typed is discarded, not committed, and is all that this Undo removes,
        // so Undo never removes an earlier mark in its place.
        var typing = _editingText != null;
        CancelTextEdit();
        if (!typing && _annotations.Count > 0)
        {
            _annotations.RemoveAt(_annotations.Count - 1);
            _canvas.Invalidate();
        }
    }

    /// <summary>
    /// Commits any earlier label first. The box reaches to 8 px short of the image's right edge but
    /// is never narrower than 140 px. Example: display width 1233 and a click at x = 1200 give 25,
    /// so 140 is used.
    /// </summary>
    private void BeginTextEdit(PointF at)
    {
        CommitTextEdit();
        _editingText = new Annotation { Tool = Tool.Text, Start = at, End = at, Color = _color };
        _textEntry.Text = "";
        _textEntry.ForeColor = _color;
        _textEntry.Location = Point.Round(at);
        _textEntry.Width = Math.Max(140, (int)(_displaySize.Width - at.X - 8));
        _textEntry.Visible = true;
        _textEntry.BringToFront();
        _textEntry.Focus();
    }

    /// <summary>
    /// _editingText is cleared before hiding the box, because hiding can fire LostFocus, which
    /// calls back here and must then return at once. A blank or whitespace-only label is dropped.
    /// </summary>
    private void CommitTextEdit()
    {
        if (_editingText == null) return;
        var annotation = _editingText;
        _editingText = null;
        annotation.Text = _textEntry.Text.Trim();
        _textEntry.Visible = false;
        if (annotation.Text.Length > 0) _annotations.Add(annotation);
        _canvas.Invalidate();
    }

    /// <summary>
    /// No repaint is needed, because the label being typed exists only in the text box and not in
    /// _annotations.
    /// </summary>
    private void CancelTextEdit()
    {
        _editingText = null;
        _textEntry.Visible = false;
    }

    /// <summary>
    /// Only the left button draws. A shape starts as a zero-length draft at the clamped press
    /// point.
    /// </summary>
    private void CanvasMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        if (_tool == Tool.Text)
        {
            BeginTextEdit(Clamp(e.Location));
            return;
        }
        CommitTextEdit();
        _draft = new Annotation { Tool = _tool, Start = Clamp(e.Location), End = Clamp(e.Location), Color = _color };
    }

    private void CanvasMouseMove(object? sender, MouseEventArgs e)
    {
        if (_draft == null) return;
        _draft.End = Clamp(e.Location);
        _canvas.Invalidate();
    }

    /// <summary>
    /// Shorter than 4 display px counts as a stray click. Example: a drag from (10,10) to (12,13)
    /// is sqrt(4+9) ≈ 3.6 long and is dropped.
    /// </summary>
    private void CanvasMouseUp(object? sender, MouseEventArgs e)
    {
        if (_draft == null) return;
        var annotation = _draft;
        _draft = null;
        annotation.End = Clamp(e.Location);
        // Ignore stray clicks that produce no shape.
        if (Math.Sqrt(Math.Pow(annotation.End.X - annotation.Start.X, 2)
                    + Math.Pow(annotation.End.Y - annotation.Start.Y, 2)) >= 4)
        {
            _annotations.Add(annotation);
        }
        _canvas.Invalidate();
    }

    /// <summary>
    /// Keeps points on the image. The canvas can be wider than the image when the 600 px minimum
    /// width applies, and clicks in that margin snap to the image's right edge.
    /// </summary>
    private PointF Clamp(Point point) => new(
        Math.Min(Math.Max(point.X, 0), _displaySize.Width),
        Math.Min(Math.Max(point.Y, 0), _displaySize.Height));

    /// <summary>
    /// Redraws the scaled image and every mark at scale 1 on each invalidate, including the live
    /// draft.
    /// </summary>
    private void CanvasPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(_image, new RectangleF(PointF.Empty, _displaySize));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        foreach (var annotation in _annotations)
        {
            Draw(g, annotation, 1, _dpiScale);
        }
        if (_draft != null) Draw(g, _draft, 1, _dpiScale);
    }

    /// <summary>
    /// Builds a new 32-bit ARGB bitmap with the original's resolution, copies the original pixels
    /// into it, then draws the marks at image scale. The original bitmap is left untouched.
    /// </summary>
    private Bitmap Flatten(Bitmap original)
    {
        var bitmap = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppArgb);
        bitmap.SetResolution(original.HorizontalResolution, original.VerticalResolution);
        using var g = Graphics.FromImage(bitmap);
        g.DrawImage(original, 0, 0, original.Width, original.Height);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Converts display coordinates back to image pixels. A 3000-px-wide image shown at 1182 px
        // gives about 2.54. Draw multiplies positions (already physical pixels) by the first factor
        // and stroke and font sizes by the second, which also carries the DPI.
        var scale = original.Width / _displaySize.Width;
        foreach (var annotation in _annotations)
        {
            Draw(g, annotation, scale, scale * _dpiScale);
        }
        return bitmap;
    }

    /// <summary>
    /// Positions are multiplied by scale, while stroke width, font size and shadow offset use
    /// sizeScale. The rectangle is normalized from both corners, so boxes and ovals work when
    /// dragged in any direction.
    /// </summary>
    private static void Draw(Graphics g, Annotation annotation, float scale, float sizeScale)
    {
        var start = new PointF(annotation.Start.X * scale, annotation.Start.Y * scale);
        var end = new PointF(annotation.End.X * scale, annotation.End.Y * scale);
        var rect = RectangleF.FromLTRB(
            Math.Min(start.X, end.X), Math.Min(start.Y, end.Y),
            Math.Max(start.X, end.X), Math.Max(start.Y, end.Y));
        var width = StrokeWidth * sizeScale;

        switch (annotation.Tool)
        {
            case Tool.Box:
                using (var pen = new Pen(annotation.Color, width)
                {
                    LineJoin = LineJoin.Round,
                })
                {
                    g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
                }
                break;
            case Tool.Oval:
                using (var pen = new Pen(annotation.Color, width))
                {
                    g.DrawEllipse(pen, rect);
                }
                break;
            case Tool.Arrow:
                // AdjustableArrowCap sizes are multiples of the pen width, so the head grows with
                // the stroke. A zero-length line is skipped below.
                using (var cap = new AdjustableArrowCap(1.7f, 2.1f))
                using (var pen = new Pen(annotation.Color, width)
                {
                    StartCap = LineCap.Round,
                    CustomEndCap = cap,
                })
                {
                    if (start != end) g.DrawLine(pen, start, end);
                }
                break;
            // The label is drawn twice: a semi-transparent black copy offset by one scaled pixel
            // as a shadow, then the colored text on top.
            case Tool.Text:
                using (var font = new Font(SystemFonts.DefaultFont.FontFamily,
                    TextSize * sizeScale, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var shadow = new SolidBrush(Color.FromArgb(150, Color.Black)))
                using (var fill = new SolidBrush(annotation.Color))
                {
                    g.DrawString(annotation.Text, font, shadow, start.X + 1 * sizeScale, start.Y + 1 * sizeScale);
                    g.DrawString(annotation.Text, font, fill, start.X, start.Y);
                }
                break;
        }
    }

    /// <summary>
    /// The text box is disposed explicitly on the disposing path before the base form disposes its
    /// own resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _textEntry.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Double buffering stops flicker, since the canvas repaints the whole image on every mouse
    /// move while dragging.
    /// </summary>
    private sealed class DoubleBufferedPanel : Panel
    {
        public DoubleBufferedPanel()
        {
            DoubleBuffered = true;
        }
    }
}
