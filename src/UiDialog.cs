/*
 * Builds the themed controls used by the dialogs: a modal message dialog, an owner-drawn combo box
 * and list box, a text box with a painted frame, and a double-buffered flow panel. UiDialog stacks
 * a tone stripe, a scrollable message area and a button bar, then sizes itself to the screen it
 * opens on. The combo box and text box replace the native border with a one-pixel frame. That
 * frame is muted while idle, uses the accent colour on focus and the line colour when disabled.
 * Each of these controls is redrawn or re-framed on focus, font and enabled changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// A modal message box with a heading, an optional body and one or two buttons; the constructor is
/// private, so it is reached only through Show or Create.
/// </summary>
internal sealed class UiDialog : Form {
    public enum Tone { Info, Question, Danger, Error }

    /// <summary>
    /// The heading, then a blank line and the message when there is one; this is what Ctrl+C puts
    /// on the clipboard.
    /// </summary>
    readonly string copyText;
    /// <summary>
    /// Holds the labels; its AutoScroll flag is set only when the text overflows, and the key and
    /// wheel handlers read it as that signal.
    /// </summary>
    readonly ScrollViewport content;

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    static extern int SetWindowTheme(IntPtr window, string app, string idList);
    UiDialog(IWin32Window owner, string heading, string message, Tone tone,
             string okText, string cancelText) {
        Text = "OT Cred";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ShowIcon = false; ShowInTaskbar = false;
        MinimizeBox = false; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Ui.Card;
        Font = Ui.Body;
        KeyPreview = true;

        // For heading "Delete?" and message "Gone for good", the copy reads "Delete?", an empty
        // line, then "Gone for good"; an empty or null message leaves just the heading.
        copyText = heading + (string.IsNullOrEmpty(message) ? "" : Environment.NewLine + Environment.NewLine + message);
        HandleCreated += delegate { Ui.TitleBar(this); };
        AccessibleName = heading;
        AccessibleDescription = message;

        // Labels wrap to textWidth through MaximumSize, whose zero height leaves their height
        // unbounded.
        int w = Ui.S(500), pad = Ui.S(28), textWidth = w - pad * 2;

        // A calm four-pixel tone mark, not a full-width shout.
        Panel stripe = new Panel { Dock = DockStyle.Top, Height = Ui.S(4),
            BackColor = tone == Tone.Error || tone == Tone.Danger ? Ui.RedMark : Ui.Blue };

        content = new ScrollViewport { Dock = DockStyle.Fill, BackColor = Ui.Card };
        // The theme call needs a real window handle, so it runs on handle creation; any failure
        // keeps the default look.
        content.HandleCreated += delegate {
            if (Ui.IsDark)
                try { SetWindowTheme(content.Handle, "DarkMode_Explorer", null); }
                catch (Exception) { }
        };

        Label headingLabel = new Label {
            Text = heading, UseMnemonic = false, AutoSize = true, MaximumSize = new Size(textWidth, 0),
            Font = Ui.Semi(13f), ForeColor = Ui.Ink, Location = new Point(pad, Ui.S(22))
        };
        content.Controls.Add(headingLabel);

        // y tracks the bottom of the last label; GetPreferredSize at the wrap width gives the
        // wrapped height before any layout pass.
        int y = headingLabel.Top + headingLabel.GetPreferredSize(new Size(textWidth, 0)).Height;
        if (!string.IsNullOrEmpty(message)) {
            Label body = new Label {
                Text = message, UseMnemonic = false, AutoSize = true, MaximumSize = new Size(textWidth, 0),
                Font = Ui.Body, ForeColor = Ui.Muted, Location = new Point(pad, y + Ui.S(10))
            };
            content.Controls.Add(body);
            y = body.Top + body.GetPreferredSize(new Size(textWidth, 0)).Height;
        }
        // The bottom bar hosting the buttons, with a one-pixel divider painted along its top edge.
        Panel sep = new Panel {
            Dock = DockStyle.Bottom, Height = Ui.S(70),
            BackColor = Ui.Page };
        sep.Paint += delegate(object s, PaintEventArgs e) {
            using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawLine(p, 0, 0, sep.Width, 0);
        };

        UiButton ok = new UiButton(okText, tone == Tone.Danger ? UiKind.Danger : UiKind.Primary) {
            DialogResult = DialogResult.OK, Margin = Padding.Empty
        };
        // A null cancelText gives a single-button dialog.
        UiButton cancel = cancelText == null
            ? null : new UiButton(cancelText, UiKind.Secondary) { DialogResult = DialogResult.Cancel, Margin = Padding.Empty };
        // Buttons are placed right to left from the right padding edge and centred in the bar;
        // with w 500, pad 28 and a 90-wide cancel, cancel starts at 382 and OK ends 8 further
        // left.
        int bx = w - pad, by = (sep.Height - ok.Height) / 2;
        if (cancel != null) { bx -= cancel.Width; cancel.Location = new Point(bx, by); sep.Controls.Add(cancel); bx -= Ui.S(8); }
        bx -= ok.Width; ok.Location = new Point(bx, by); sep.Controls.Add(ok);

        // Docking runs from the back of the z-order, so sep and stripe, added later, take their
        // edges first and content fills what remains.
        Controls.Add(content);
        Controls.Add(stripe);
        Controls.Add(sep);

        // Client height needed to show everything: stripe, text bottom, a gap below the text, and
        // the button bar.
        int needed = stripe.Height + y + Ui.S(26) + sep.Height;
        Screen screen = owner is Control ? Screen.FromControl((Control)owner) : Screen.FromPoint(Control.MousePosition);
        // The tallest client area that fits: the work area minus the nonclient frame height, found
        // by comparing window and client sizes, minus a margin.
        int maxClient = screen.WorkingArea.Height - (SizeFromClientSize(new Size(w, needed)).Height - needed) - Ui.S(32);
        if (needed > maxClient) {
            // The buttons and shortcuts stay outside the message viewport.
            content.AutoScroll = true;
            content.AutoScrollMargin = new Size(0, Ui.S(26));
            // The viewport scrolls instead; Math.Max keeps some message room on very short screens
            // even if the dialog then exceeds the work area.
            needed = Math.Max(stripe.Height + sep.Height + Ui.S(120), maxClient);
        }
        ClientSize = new Size(w, needed);

        AcceptButton = ok;
        // With one button, Escape triggers OK too, so Show returns true for it.
        CancelButton = cancel ?? ok;

        // For a dangerous action with a cancel button, focus starts on cancel rather than on the
        // destructive button.
        Shown += delegate {
            (tone == Tone.Danger && cancel != null ? cancel : ok).Focus();
        };
        // KeyPreview lets the form see these keys before the focused button does.
        KeyDown += delegate(object s, KeyEventArgs e) {
            if (e.Control && e.KeyCode == Keys.C) {     // the ctrl+C Windows MessageBox has
                try { Clipboard.SetText(copyText); } catch (Exception) { }
                e.Handled = true;
                return;
            }
            if (content.AutoScroll && (e.KeyCode == Keys.Next || e.KeyCode == Keys.Prior)) {
                // A page step is the viewport height less two lines, so some text stays visible
                // across the jump.
                ScrollText((e.KeyCode == Keys.Next ? 1 : -1) * (content.ClientSize.Height - Font.Height * 2));
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// AutoScrollPosition reads back negative but is set with positive offsets, hence the negation;
    /// for example a reading of -200 and by 150 sets 350, and the result is never below 0.
    /// </summary>
    void ScrollText(int by) {
        content.AutoScrollPosition = new Point(0, Math.Max(0, -content.AutoScrollPosition.Y + by));
    }

    /// <summary>
    /// Mouse wheels reach the form, so scrolling is forwarded to the viewport only when it
    /// overflows.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) {
        base.OnMouseWheel(e);
        if (!content.AutoScroll)
            return;
        int lines = SystemInformation.MouseWheelScrollLines;
        // Delta is 120 per notch; a negative lines value scrolls a page per notch, otherwise lines
        // times the font height, so one notch up with 3 lines and a 16-pixel font scrolls 48
        // pixels up.
        ScrollText(-e.Delta * (lines < 0 ? content.ClientSize.Height : lines * Font.Height) / 120);
    }

    /// <summary>
    /// Disposes the dialog after it closes and returns true only for an OK result.
    /// </summary>
    public static bool Show(IWin32Window owner, string heading, string message, Tone tone,
                            string okText, string cancelText) {
        using (UiDialog d = new UiDialog(owner, heading, message, tone, okText, cancelText))
            return d.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>
    /// No owner is given, so the dialog takes its screen from the mouse position; the caller must
    /// show and dispose it.
    /// </summary>
    public static UiDialog Create(string heading, string message, Tone tone,
                                  string okText, string cancelText) {
        return new UiDialog(null, heading, message, tone, okText, cancelText);
    }
}

/// <summary>
/// A flat, owner-drawn combo box whose one-pixel frame is painted after the native paint.
/// </summary>
internal sealed class UiCombo : ComboBox {
    public UiCombo() {
        FlatStyle = FlatStyle.Flat;
        DrawMode = DrawMode.OwnerDrawFixed;
        // Row height follows Ui.FieldHeight minus 6 and is recomputed when the font changes.
        ItemHeight = Ui.FieldHeight(Font) - 6;
    }

    protected override void OnDrawItem(DrawItemEventArgs e) {
        // The closed edit portion is never highlighted; only rows in the open list are.
        bool field = (e.State & DrawItemState.ComboBoxEdit) != 0;
        bool highlighted = !field && (e.State & DrawItemState.Selected) != 0;
        using (SolidBrush b = new SolidBrush(highlighted ? e.BackColor : BackColor))
            e.Graphics.FillRectangle(b, e.Bounds);
        // The background is filled before the index check, so a row without an item is still
        // cleared.
        if (e.Index < 0 || e.Index >= Items.Count)
            return;
        // The field area is measured from the whole control height, and a list row from its own
        // bounds.
        Rectangle area = field
            ? Rectangle.FromLTRB(Ui.FieldInset + 2, Ui.TextY(Font, Height),
                e.Bounds.Right - Ui.S(2), Height - 1)
            : Rectangle.FromLTRB(e.Bounds.Left + Ui.FieldInset + 1,
                e.Bounds.Top + Ui.TextY(Font, e.Bounds.Height), e.Bounds.Right - Ui.S(2), e.Bounds.Bottom);
        TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, area,
            highlighted ? e.ForeColor : (Enabled ? ForeColor : Ui.Muted),
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.NoPadding);
    }

    protected override void WndProc(ref Message m) {
        base.WndProc(ref m);
        // After WM_PAINT, the one-pixel frame is drawn over the native one.
        if (m.Msg == 0xF && IsHandleCreated) {
            using (Graphics g = Graphics.FromHwnd(Handle))
            using (Pen p = new Pen(!Enabled ? Ui.Line : Focused || DroppedDown ? Ui.Blue : Ui.Muted))
                g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>
    /// Each state change invalidates so the next WM_PAINT redraws the frame in the new colour.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnDropDownClosed(EventArgs e) { Invalidate(); base.OnDropDownClosed(e); }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        InsetEdit();
    }

    protected override void OnFontChanged(EventArgs e) {
        base.OnFontChanged(e);
        ItemHeight = Ui.FieldHeight(Font) - 6;
        InsetEdit();
    }

    // Places the edit child so typing shares the list's baseline. Only the editable kind has
    // that child; the DropDownList one has no edit at all.
    void InsetEdit() {
        if (!IsHandleCreated || DropDownStyle != ComboBoxStyle.DropDown)
            return;
        IntPtr edit = Ui.EditOf(this);
        Ui.Inset(edit, Ui.FieldInset - 1);
        // Math.Max keeps the edit child at least one pixel below the top frame row.
        Ui.PlaceEdit(this, edit, Math.Max(1, Ui.EditTextY(Font, Height)));
    }

    /// <summary>
    /// The edit child is re-placed whenever the height changes, since its text offset depends on
    /// it.
    /// </summary>
    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        InsetEdit();
    }
}

/// <summary>
/// An owner-drawn list box whose rows use the same text inset and colours as the combo box.
/// </summary>
internal sealed class UiListBox : ListBox {
    public UiListBox() {
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = Font.Height + Ui.S(6);
    }

    protected override void OnFontChanged(EventArgs e) {
        base.OnFontChanged(e);
        // The row height follows the font.
        ItemHeight = Font.Height + Ui.S(6);
    }

    protected override void OnDrawItem(DrawItemEventArgs e) {
        bool selected = (e.State & DrawItemState.Selected) != 0;
        using (SolidBrush b = new SolidBrush(selected ? e.BackColor : BackColor))
            e.Graphics.FillRectangle(b, e.Bounds);
        if (e.Index >= 0 && e.Index < Items.Count) {
            TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font,
                Rectangle.FromLTRB(e.Bounds.Left + Ui.FieldInset + 1,
                    e.Bounds.Top + Ui.TextY(Font, e.Bounds.Height), e.Bounds.Right - Ui.S(2), e.Bounds.Bottom),
                selected ? e.ForeColor : (Enabled ? ForeColor : Ui.Muted),
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPadding);
        }
        // Drawn last so the focus rectangle sits on top of the row fill and text.
        e.DrawFocusRectangle();
    }
}

// The real Win32 edit control with its nonclient frame replaced by the paint the dialogs use.
internal sealed class UiTextBox : TextBox {
    [DllImport("user32.dll")] static extern IntPtr GetWindowDC(IntPtr window);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr window, IntPtr after,
        int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// Never less than 1, so the text never sits on the frame row.
    /// </summary>
    int TextTop(int height) { return Math.Max(1, Ui.EditTextY(Font, height)); }

    public UiTextBox() {
        // AutoSize is turned off so the fixed field height can be assigned.
        AutoSize = false;
        BorderStyle = BorderStyle.None;
        Height = Ui.FieldHeight(Font);
    }

    // The native border and sunken edge are removed; the frame is painted instead.
    protected override CreateParams CreateParams {
        get {
            CreateParams p = base.CreateParams;
            p.Style &= ~0x800000;     // WS_BORDER
            p.ExStyle &= ~0x200;      // WS_EX_CLIENTEDGE
            return p;
        }
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        Ui.Inset(Handle);
        // Reframe after insetting makes Windows recompute the client rectangle with the
        // WM_NCCALCSIZE handler below.
        Reframe();
    }

    protected override void OnFontChanged(EventArgs e) {
        base.OnFontChanged(e);
        Height = Ui.FieldHeight(Font);
        if (IsHandleCreated) {
            Ui.Inset(Handle);
            Reframe();
        }
    }

    /// <summary>
    /// Frame colour depends on focus, enabled state and back colour, so each change forces a frame
    /// recalculation and repaint.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Reframe(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Reframe(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Reframe(); }
    protected override void OnBackColorChanged(EventArgs e) { base.OnBackColorChanged(e); Reframe(); }

    // SWP_NOSIZE|SWP_NOMOVE|SWP_NOZORDER|SWP_NOACTIVATE|SWP_FRAMECHANGED.
    void Reframe() {
        if (IsHandleCreated)
            SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x37);
    }

    protected override void WndProc(ref Message m) {
        // WM_NCCALCSIZE: the client area starts one column inside the box, so the text never
        // reads flush against the frame, and lowered so the line sits centred in the field.
        if (m.Msg == 0x83) {
            Ui.NativeRect r = (Ui.NativeRect)Marshal.PtrToStructure(m.LParam, typeof(Ui.NativeRect));
            r.Left += 1; r.Right -= 1;
            // For a 30-pixel box with a text top of 8, the client area runs from 8 to 29, 21
            // pixels tall, one column in from each side.
            r.Top += TextTop(r.Bottom - r.Top); r.Bottom -= 1;
            // Very short boxes could invert the rectangle, so it collapses to zero height instead.
            if (r.Bottom < r.Top)
                r.Bottom = r.Top;
            Marshal.StructureToPtr(r, m.LParam, false);
            // Returning without calling base keeps Windows from shrinking the rectangle again for
            // a border.
            m.Result = IntPtr.Zero;
            return;
        }
        // WM_NCPAINT: the frame is painted here instead of the native one.
        if (m.Msg == 0x85) {
            PaintFrame();
            m.Result = IntPtr.Zero;
            return;
        }
        // WM_PRINT: when the nonclient area is asked for, the frame is drawn on the given device context.
        if (m.Msg == 0x317) {
            base.WndProc(ref m);
            // Bit 2 of lParam asks for the nonclient area, and wParam carries the target device
            // context.
            if (((long)m.LParam & 2L) != 0 && m.WParam != IntPtr.Zero) {
                using (Graphics g = Graphics.FromHdc(m.WParam))
                    DrawFrame(g);
            }
            return;
        }
        // WM_NCHITTEST: the whole box counts as client area.
        if (m.Msg == 0x84) {
            // HTCLIENT, so clicks on the painted band above the text still reach the edit control.
            m.Result = new IntPtr(1);
            return;
        }
        base.WndProc(ref m);
    }

    // Drawn on the window device context, so the one-pixel frame is replaced rather than painted over.
    void PaintFrame() {
        // A window device context includes the nonclient area, which a client DC cannot reach; it
        // is released in finally even if drawing throws.
        IntPtr dc = GetWindowDC(Handle);
        if (dc == IntPtr.Zero) return;
        try {
            using (Graphics g = Graphics.FromHdc(dc))
                DrawFrame(g);
        }
        finally { ReleaseDC(Handle, dc); }
    }

    // The band above the text is filled with the background; the frame is muted while idle,
    // the accent on focus and the line colour when disabled.
    void DrawFrame(Graphics g) {
        using (SolidBrush back = new SolidBrush(BackColor))
            g.FillRectangle(back, 1, 1, Width - 2, TextTop(Height) - 1);
        using (Pen pen = new Pen(!Enabled ? Ui.Line : Focused ? Ui.Blue : Ui.Muted))
            g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}

// The page is a FlowLayoutPanel: .NET finds a place for each control by itself.
internal sealed class PagePanel : FlowLayoutPanel {
    public PagePanel() {
        DoubleBuffered = true;
        // Painting to an off-screen buffer and only in WM_PAINT reduces flicker when many child
        // controls reflow.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
    }
}
