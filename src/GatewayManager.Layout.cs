/*
 * Builds the window's controls and keeps them laid out, themed and scrolled. SetupInputs and
 * BuildDetails style and wire the fixed controls, while the page helpers (PageHeader, Card,
 * MarkedList and the small label factories) append to the pages panel in call order, so the order
 * of calls sets the page order. The string Tag values set here ("field", "wide", "fill", "wrap")
 * are what Card reads to put inputs on their own lines. ReTheme swaps palettes by mapping each old
 * colour to its new one across the control tree, then reapplies the explicit input colours.
 * Scrolling moves the pages panel inside the viewport through scrollY and scrollTarget, fed by the
 * mouse wheel, keyboard focus and the custom bars.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class GatewayManager : Form, IMessageFilter
{
    // --- Layout building ----------------------------------------------------

    void BuildDetails()
    {
        // The panel starts hidden and docks to the bottom; the Hide link below calls
        // ShowDetails(false).
        detailsPanel.Dock = DockStyle.Bottom;
        detailsPanel.Visible = false;
        detailsPanel.BackColor = Ui.Page;
        detailsPanel.Padding = Ui.P(28, 6, 28, 12);

        // Within each container the Fill control is added before the edge-docked ones, so the
        // later-added header, log bar and link strip claim their edges first and the fill takes
        // what is left.
        RoundPanel card = new RoundPanel(); card.Dock = DockStyle.Fill; card.Padding = Ui.P(6, 4, 6, 8);

        Panel header = new Panel(); header.Dock = DockStyle.Top; header.Height = Ui.S(38); header.BackColor = Ui.Card;
        Label title = new Label(); title.Text = "Details"; title.Font = Ui.Semi(10); title.ForeColor = Ui.Ink;
        title.AutoSize = true; title.UseMnemonic = false; title.Location = new Point(Ui.S(12), Ui.S(10));

        // With AutoSize on, the hint stays unclipped until the first header Resize turns AutoSize
        // off and gives it a fixed width.
        Label hint = new Label(); hint.Text = "Output of the tasks run in this window. A copy is kept in manager.log.";
        hint.Font = Ui.Text(9); hint.ForeColor = Ui.Muted; hint.AutoSize = true; hint.AutoEllipsis = true; hint.UseMnemonic = false;
        FlowLayoutPanel links = new FlowLayoutPanel(); links.Dock = DockStyle.Right; links.AutoSize = true; links.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        links.WrapContents = false; links.BackColor = Ui.Card; links.Padding = Ui.P(0, 10, 4, 0);
        // Builds one link in the right-hand strip and binds its click to the given action; this is
        // a local helper that is only used while this panel is built.
        Action<string, Action> Link = (text, act) => { LinkLabel l = new LinkLabel(); l.Text = text; l.AutoSize = true; l.Font = Ui.Semi(9.5f);
            l.LinkColor = Ui.Blue; l.ActiveLinkColor = Ui.BlueDown; l.LinkBehavior = LinkBehavior.HoverUnderline;
            l.Margin = Ui.P(12, 0, 0, 0); l.TabStop = false; l.UseMnemonic = false; l.LinkClicked += (_, __) => act(); links.Controls.Add(l); };
        // Copies only when the log has text, so an empty log does nothing.
        Link("Copy", () => { if (output.TextLength > 0) Copy(output.Text, "Details"); });
        Link("Save…", SaveActivity);
        Link("Clear", () => output.Clear());
        Link("Hide", () => ShowDetails(false));
        header.Controls.Add(title); header.Controls.Add(hint); header.Controls.Add(links);
        // Places the hint 10 scaled pixels right of the title and gives it the gap up to the links
        // less 8; with AutoSize now off, AutoEllipsis can shorten it. The width is floored at 0
        // because a narrow header would make it negative.
        header.Resize += (_, __) => { hint.Location = new Point(title.Right + Ui.S(10), Ui.S(12));
            hint.AutoSize = false; hint.Height = title.Height; hint.Width = Math.Max(0, links.Left - hint.Left - Ui.S(8)); };

        Panel body = new Panel(); body.Dock = DockStyle.Fill; body.BackColor = Ui.Card; body.Padding = Ui.P(12, 2, 0, 0);
        // The text box's own scroll bars are turned off; logBar, docked beside it, does the
        // scrolling through the delegates below.
        output.Dock = DockStyle.Fill; output.Multiline = true; output.ReadOnly = true; output.ScrollBars = ScrollBars.None;
        output.BackColor = Ui.Card; output.ForeColor = Ui.Ink; output.BorderStyle = BorderStyle.None; output.Font = Ui.Mono;
        output.MaxLength = 2000000; output.WordWrap = true;
        logBar.Dock = DockStyle.Right; logBar.Width = Ui.S(16); logBar.Area = output;
        // Each query returns 0 until output has a window handle, so logBar can be drawn before the
        // text box exists on screen.
        logBar.TotalOf = () => output.IsHandleCreated ? (int)SendMessage(output.Handle, 0xBA, IntPtr.Zero, IntPtr.Zero) : 0;
        // Page size is the number of whole lines that fit, for example 300 pixels tall with a
        // 15-pixel font gives 20. Both values are floored at 1 so the division never hits zero.
        logBar.PageOf = () => Math.Max(1, output.ClientSize.Height / Math.Max(1, output.Font.Height));
        logBar.PositionOf = () => output.IsHandleCreated ? (int)SendMessage(output.Handle, 0xCE, IntPtr.Zero, IntPtr.Zero) : 0;
        // Passes the distance from the current position rather than the target itself: PositionOf
        // at 40 and v at 55 sends 15, and v at 30 sends -10.
        logBar.MoveTo = v => { if (output.IsHandleCreated) SendMessage(output.Handle, 0xB6, IntPtr.Zero, (IntPtr)(v - logBar.PositionOf())); };
        body.Controls.Add(output); body.Controls.Add(logBar);

        card.Controls.Add(body); card.Controls.Add(header);
        detailsPanel.Controls.Add(card);
    }

    void ApplyCompact()
    {
        // Compact mode starts below 1000 scaled pixels of client width. compactApplied makes the
        // first call apply the layout even when the mode matches the field's default, and later
        // calls only act when the mode flips.
        bool compact = ClientSize.Width < Ui.S(1000);
        if (compactApplied && compact == this.compact) return;
        this.compact = compact; compactApplied = true;
        side.Width = Ui.S(compact ? 208 : 244);
        // Each nav item is as wide as the sidebar less 24 scaled pixels and one more; compact mode
        // also drops its height from 56 to 42.
        foreach (NavItem n in nav.Values) { n.Compact = compact; n.Size = new Size(side.Width - Ui.S(24) - 1, Ui.S(compact ? 42 : 56)); n.Invalidate(); }
    }

    void LayoutTopBar()
    {
        int m = Ui.S(28);
        // Keeps the status pill 20 scaled pixels from the right edge and centred vertically.
        statusPill.Location = new Point(topBar.Width - statusPill.Width - Ui.S(20), (topBar.Height - statusPill.Height) / 2);
        // Centres the caption-plus-name stack as one block in the bar and puts the name straight
        // under the caption's preferred height.
        int top = (topBar.Height - (computerCaption.PreferredHeight + computerName.Height)) / 2;
        computerCaption.Location = new Point(m, top);
        computerName.Location = new Point(m - Ui.S(1), top + computerCaption.PreferredHeight);
        // The name runs up to 16 scaled pixels before the pill but never drops below 80, so on a
        // very narrow bar it can pass under the pill.
        computerName.Width = Math.Max(Ui.S(80), statusPill.Left - m - Ui.S(16));
    }

    void SetupInputs()
    {
        foreach (TextBox t in new[] { fqdn, backend, user, clients, cfName })
        {
            t.Font = Ui.Body; t.Margin = Ui.P(0, 2, 10, 14); t.Tag = "field";
        }
        // "field" and "wide" both make Card start a new flow line after the control.
        clients.Tag = "wide";
        wizComputerInput.Font = Ui.Body; wizComputerInput.Margin = Ui.P(0, 6, 10, 8); wizComputerInput.Tag = "field";
        // Enter adds the typed computer; SuppressKeyPress stops the key from reaching the box as
        // well.
        wizComputerInput.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { AddComputer(); e.SuppressKeyPress = true; } };
        foreach (ComboBox c in new[] { certificates, backups, wizCerts, cfComputer, wizName })
        {
            c.DropDownStyle = ComboBoxStyle.DropDownList; c.FlatStyle = FlatStyle.Flat; c.Font = Ui.Body;
            c.Margin = Ui.P(0, 2, 10, 14); c.Tag = "field";
        }
        // This has to come after the loop, which set every combo box to DropDownList; wizName
        // alone stays editable.
        wizName.DropDownStyle = ComboBoxStyle.DropDown;
        certificates.Tag = wizCerts.Tag = "wide";
        // Typing in the box or committing a choice from the list sets nameEdited. Plain
        // programmatic changes to the text do not.
        wizName.TextUpdate += (_, __) => { nameEdited = true; };
        wizName.SelectionChangeCommitted += (_, __) => { nameEdited = true; };
        wizCerts.SelectedIndexChanged += (_, __) =>
        {
            // The combo's index is used directly as an index into wizCertList, so the two must be
            // filled in the same order. The bounds check skips the -1 of an empty selection and
            // any index past the end of the list.
            if (wizCerts.SelectedIndex >= 0 && wizCerts.SelectedIndex < wizCertList.Count)
            { SelectCertificate(wizCertList[wizCerts.SelectedIndex].Thumbprint); FillNames(); }
        };

        wizComputers.Font = Ui.Body; wizComputers.BorderStyle = BorderStyle.FixedSingle;
        wizComputers.IntegralHeight = false; wizComputers.Height = Ui.S(120);
        wizComputers.Margin = Ui.P(0, 4, 10, 14); wizComputers.Tag = "field";
        foreach (CheckBox c in new[] { restrict, signRdp })
        { c.AutoSize = true; c.Font = Ui.Body; c.Margin = Ui.P(0, 2, 0, 12); c.Tag = "fill"; c.UseMnemonic = false; }
        restrict.Text = "Accept connections only from these addresses"; restrict.Checked = true;
        // The address box is usable only while the restriction is ticked; both start as on.
        restrict.CheckedChanged += (_, __) => clients.Enabled = restrict.Checked;
        signRdp.Text = "Sign the file with the gateway certificate"; signRdp.Checked = true;
        deviceOptions.AutoSize = true; deviceOptions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        deviceOptions.WrapContents = true; deviceOptions.Margin = Ui.P(0, 0, 0, 10);
        deviceOptions.Padding = Padding.Empty; deviceOptions.Tag = "fill";
        // Each pair is a key and a caption. The key indexes the check box in redirect, and the
        // caption is what the user sees.
        foreach (string[] d in new[] { new[] { "clipboard", "Clipboard" }, new[] { "drives", "Drives and file copy" },
            new[] { "printers", "Printers" }, new[] { "smartcards", "Smart cards" }, new[] { "ports", "COM ports" },
            new[] { "pnp", "Plug and Play devices" }, new[] { "webAuthn", "Security keys (WebAuthn)" },
            new[] { "audioPlayback", "Sound" }, new[] { "audioCapture", "Microphone" } })
        {
            CheckBox c = new CheckBox(); c.Text = d[1]; c.AutoSize = true; c.Font = Ui.Body;
            c.Margin = Ui.P(0, 2, 22, 10); c.UseMnemonic = false; redirect[d[0]] = c; deviceOptions.Controls.Add(c);
        }
        profiles.ReadOnly = true; profiles.AllowUserToAddRows = false; profiles.AllowUserToDeleteRows = false;
        profiles.AllowUserToResizeRows = false; profiles.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        profiles.BorderStyle = BorderStyle.None; profiles.RowHeadersVisible = false;
        profiles.SelectionMode = DataGridViewSelectionMode.FullRowSelect; profiles.MultiSelect = true;
        profiles.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal; profiles.EnableHeadersVisualStyles = false;
        profiles.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        profiles.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        profiles.ColumnHeadersHeight = Ui.S(34);
        profiles.ColumnHeadersDefaultCellStyle.Font = Ui.Semi(9.5f);
        profiles.ColumnHeadersDefaultCellStyle.Padding = Ui.P(8, 0, 8, 0);
        profiles.DefaultCellStyle.Font = Ui.Body; profiles.DefaultCellStyle.Padding = Ui.P(8, 0, 8, 0);
        profiles.RowTemplate.Height = Ui.S(32); profiles.Margin = Ui.P(0, 4, 0, 10);
        // Columns are added in this order and then weighted by position: 28, 24, 20 and 28 add up
        // to 100, so each weight reads as a percentage of the grid's width.
        foreach (string h in new[] { "For", "Computer", "Created", "ID" }) profiles.Columns.Add(h, h);
        profiles.Columns[0].FillWeight = 28; profiles.Columns[1].FillWeight = 24;
        profiles.Columns[2].FillWeight = 20; profiles.Columns[3].FillWeight = 28;

        fqdn.AccessibleName = "Gateway address"; backend.AccessibleName = "Backend computer";
        user.AccessibleName = "Gateway user"; clients.AccessibleName = "Client IP addresses";
        certificates.AccessibleName = wizCerts.AccessibleName = "Certificate";
        backups.AccessibleName = "Backup"; wizName.AccessibleName = "Gateway address";
        cfComputer.AccessibleName = "Computer"; wizComputers.AccessibleName = "Computers";
        wizComputerInput.AccessibleName = "Computer name";
        cfName.AccessibleName = "For (person or device)"; profiles.AccessibleName = "Connection files in use";
        output.AccessibleName = "Details";
        // Colours are kept out of the setup above so ReTheme can apply them again on their own.
        ApplyControlColors();
    }

    void ApplyControlColors()
    {
        // These inputs take explicit colours, which the control-tree walk in ReTheme may not
        // touch, so they are set again on every theme change.
        foreach (TextBoxBase t in new[] { fqdn, backend, user, clients, wizComputerInput, cfName })
        { t.BackColor = Ui.Card; t.ForeColor = Ui.Ink; t.BorderStyle = BorderStyle.FixedSingle; }
        output.BackColor = Ui.Card; output.ForeColor = Ui.Ink;
        foreach (ComboBox c in new[] { certificates, backups, wizCerts, cfComputer, wizName })
        { c.BackColor = Ui.Card; c.ForeColor = Ui.Ink; }
        wizComputers.BackColor = Ui.Card; wizComputers.ForeColor = Ui.Ink;
        deviceOptions.BackColor = Ui.Card;
        profiles.BackgroundColor = Ui.Card; profiles.GridColor = Ui.Divider;
        profiles.ColumnHeadersDefaultCellStyle.BackColor = Ui.Page;
        profiles.ColumnHeadersDefaultCellStyle.ForeColor = Ui.Muted;
        profiles.ColumnHeadersDefaultCellStyle.SelectionBackColor = Ui.Page;
        profiles.ColumnHeadersDefaultCellStyle.SelectionForeColor = Ui.Muted;
        profiles.DefaultCellStyle.BackColor = Ui.Card; profiles.DefaultCellStyle.ForeColor = Ui.Ink;
        profiles.DefaultCellStyle.SelectionBackColor = Ui.BlueSoft; profiles.DefaultCellStyle.SelectionForeColor = Ui.Ink;
    }

    void ReTheme()
    {
        // The palette is read before and after the switch so each old colour can be paired with
        // its new one; if ApplyTheme returns false, nothing is recoloured.
        Dictionary<string, Color> before = Ui.Palette();
        if (!Ui.ApplyTheme()) return;
        Dictionary<string, Color> after = Ui.Palette();
        Dictionary<int, Color> map = new Dictionary<int, Color>();
        // The key is the colour's ARGB value, so two palette entries with the same colour give one
        // key and the first name found decides its new colour.
        foreach (string name in before.Keys)
        {
            int key = before[name].ToArgb();
            if (!map.ContainsKey(key)) map[key] = after[name];
        }
        Recolor(this, map);
        // Runs after Recolor so the explicit input and grid colours end up matching the new
        // palette.
        ApplyControlColors();
        if (brandPicture != null)
        {
            Bitmap lockup = BrandLockup();
            // The new logo image goes in before the old one is disposed, so the picture box never
            // holds a disposed image.
            if (lockup != null) { Image old = brandPicture.Image; brandPicture.Image = lockup; if (old != null) old.Dispose(); }
        }
        Ui.TitleBar(this);
        ApplyState();
        // Re-showing the current page (the true argument) lets content built with the old colours
        // pick up the new palette.
        ShowPage(currentPage, true);
        Invalidate(true);
    }

    static void Recolor(Control c, Dictionary<int, Color> map)
    {
        Color mapped;
        // Only colours that exactly match an old palette value are swapped; any other colour is
        // left alone.
        if (map.TryGetValue(c.BackColor.ToArgb(), out mapped)) c.BackColor = mapped;
        if (map.TryGetValue(c.ForeColor.ToArgb(), out mapped)) c.ForeColor = mapped;
        LinkLabel l = c as LinkLabel;
        // Link colours are separate from Back and ForeColor, so they are set straight from the new
        // palette.
        if (l != null) { l.LinkColor = Ui.Blue; l.ActiveLinkColor = Ui.BlueDown; }
        foreach (Control child in c.Controls) Recolor(child, map);
    }

    // --- Scrolling ----------------------------------------------------------

    int MaxScroll { get { return Math.Max(0, pages.Height - viewport.ClientSize.Height); } }

    void ApplyScroll(int y)
    {
        // Clamps to 0..MaxScroll. The second test also catches pages having been moved while
        // scrollY stayed the same.
        y = Math.Max(0, Math.Min(MaxScroll, y));
        if (y != scrollY || pages.Top != -y) { scrollY = y; pages.Top = -y; pageBar.Invalidate(); }
    }

    void ScrollTo(int y, bool animate)
    {
        // The target is clamped too, for example -50 becomes 0. When animating, only the target is
        // stored and the smooth timer started; otherwise the timer is stopped so a running tick
        // can't undo the jump.
        scrollTarget = Math.Max(0, Math.Min(MaxScroll, y));
        if (animate && !preview) { if (!smooth.Enabled) smooth.Start(); }
        else { smooth.Stop(); ApplyScroll(scrollTarget); }
    }

    /// <summary>
    /// While an animation is running, the step is added to the pending target, so fast wheel
    /// notches add up. Two 96-pixel steps from 0 aim at 192 and don't restart from where the page
    /// has reached.
    /// </summary>
    void ScrollBy(int delta) { ScrollTo((smooth.Enabled ? scrollTarget : scrollY) + delta, true); pageBar.Wake(); }

    void EnsureVisible(Control c)
    {
        if (c == null || !pages.Contains(c)) return;
        // Gets the control's rectangle in pages coordinates, which is the same scale as scrollY,
        // since pages.Top is -scrollY.
        Rectangle r = pages.RectangleToClient(c.RectangleToScreen(c.ClientRectangle));
        int view = viewport.ClientSize.Height, margin = Ui.S(16);
        // Scrolls the least amount that brings the control into view, leaving a 16-scaled-pixel
        // margin. With view 500 and scrollY 0, a control ending at 620 scrolls to 620 - 500 + 16 =
        // 136.
        if (r.Top < scrollY) ScrollTo(r.Top - margin, false);
        else if (r.Bottom > scrollY + view) ScrollTo(r.Bottom - view + margin, false);
    }

    void AttachFocusScroll(Control parent)
    {
        // One delegate is shared by every control hooked in this call; focusHooked keeps a control
        // from being subscribed twice when the walk runs again.
        EventHandler onFocus = null;
        foreach (Control c in parent.Controls)
        {
            if (c is ButtonBase || c is TextBoxBase || c is ComboBox || c is ListBox || c is LinkLabel || c is DataGridView)
                if (focusHooked.Add(c))
                {
                    if (onFocus == null)
                        onFocus = (s, e) => { if (Control.MouseButtons == 0) EnsureVisible((Control)s); };
                    c.GotFocus += onFocus;
                }
            // Grids and combo boxes are not walked, so their internal child controls get no
            // handler.
            if (c.HasChildren && !(c is DataGridView) && !(c is ComboBox)) AttachFocusScroll(c);
        }
    }

    // Routes wheel gestures over the window to the page even when the pointer
    // sits over an unscrollable child; open combo boxes and lists that can
    // scroll keep their wheel for themselves.
    public bool PreFilterMessage(ref Message m)
    {
        // Returning false leaves the message to normal handling; only wheel messages for this
        // window while it is active and visible are looked at.
        if (m.Msg != 0x020A || IsDisposed || !Visible || ActiveForm != this) return false;
        long raw = m.LParam.ToInt64();
        // Both halves are cast to short so that screen coordinates left of or above the primary
        // monitor stay negative.
        Point screen = new Point((short)(raw & 0xFFFF), (short)((raw >> 16) & 0xFFFF));
        Rectangle bounds = viewport.RectangleToScreen(viewport.ClientRectangle);
        if (!bounds.Contains(screen)) return false;
        // An open drop-down keeps the wheel for its own list.
        if (new[] { certificates, backups, wizCerts, cfComputer, wizName }.Any(c => c.DroppedDown)) return false;
        if (Over(profiles, screen) && profiles.ScrollBars != ScrollBars.None) return false;
        // The computer list keeps the wheel only when its rows are taller than its client area,
        // that is, when it can actually scroll.
        if (Over(wizComputers, screen) && wizComputers.Items.Count * wizComputers.ItemHeight > wizComputers.ClientSize.Height) return false;
        int delta = (short)((m.WParam.ToInt64() >> 16) & 0xFFFF);
        // One notch of 120 moves the page 96 scaled pixels, and the sign is flipped so that
        // wheeling forward scrolls up. Returning true swallows the message, so the child under the
        // pointer never gets it.
        ScrollBy(-delta * Ui.S(96) / 120);
        return true;
    }
    static bool Over(Control c, Point screen)
    { return c.IsHandleCreated && c.Visible && c.Parent != null && c.RectangleToScreen(c.ClientRectangle).Contains(screen); }
    // --- Building blocks ---------------------------------------------------

    Button Button(string title, Action action, bool primary) { return Button(title, action, primary ? UiKind.Primary : UiKind.Secondary); }
    /// <summary>
    /// Every overload ends in the four-argument version, with no glyph and a kind chosen from the
    /// primary flag.
    /// </summary>
    Button Button(string title, Action action, UiKind kind) { return Button(title, action, kind, null); }
    Button Button(string title, Action action, bool primary, string glyph)
    { return Button(title, action, primary ? UiKind.Primary : UiKind.Secondary, glyph); }
    Button Button(string title, Action action, UiKind kind, string glyph)
    {
        UiButton b = new UiButton(title, kind, glyph);
        // A failing action shows an error in place of an exception leaving the click handler.
        // "Save…" reports as "Save failed" because the trailing ellipsis is trimmed.
        b.Click += (_, __) => { try { action(); } catch (Exception ex) { ShowError(title.TrimEnd('…') + " failed", ex.Message); } };
        // A button made while busy starts disabled; each button goes into actions.
        if (busy) b.Enabled = false;
        actions.Add(b);
        return b;
    }

    static Label Paragraph(string text, Color color, string tag)
    {
        return new Label { Text = text, UseMnemonic = false, AutoSize = true, Font = Ui.Body,
            ForeColor = color, Tag = tag, Margin = Ui.P(0, 0, 0, 14) };
    }

    static Label Paragraph(string text) { return Paragraph(text, Ui.Muted, "wrap"); }

    static Label FieldLabel(string text)
    {
        return new Label { Text = text, UseMnemonic = false, AutoSize = true, Font = Ui.Semi(10),
            ForeColor = Ui.Ink, Tag = "fill", Margin = Ui.P(0, 2, 0, 6) };
    }

    static Label State(bool done, string doneText, string todoText)
    {
        // Done states show a check mark in green, and pending ones a bullet in amber.
        return new Label { Text = (done ? "✓  " : "•  ") + (done ? doneText : todoText), UseMnemonic = false,
            AutoSize = true, Font = Ui.Semi(10), ForeColor = done ? Ui.Green : Ui.Amber,
            Tag = "fill", Margin = Ui.P(0, 0, 0, 12) };
    }

    static FlowLayoutPanel Inline(params Control[] controls)
    {
        FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Ui.Card, Tag = "fill" };
        // Null entries are skipped, so callers can pass optional controls directly.
        foreach (Control c in controls) if (c != null) row.Controls.Add(c);
        return row;
    }

    static TableLayoutPanel Facts(IEnumerable<string[]> rows)
    {
        TableLayoutPanel table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Ui.P(0, 0, 0, 12), BackColor = Ui.Card, Tag = "fill" };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // With two columns the table fills left to right, so each row adds a muted caption from
        // row[0] and a value from row[1]; every row needs at least two entries.
        foreach (string[] row in rows)
        {
            table.Controls.Add(new Label { Text = row[0], AutoSize = true, Font = Ui.Body, ForeColor = Ui.Muted,
                Margin = Ui.P(0, 0, 24, 8), UseMnemonic = false });
            table.Controls.Add(new Label { Text = row[1], AutoSize = true, Font = Ui.Semi(10), ForeColor = Ui.Ink,
                Margin = Ui.P(0, 0, 0, 8), UseMnemonic = false, Tag = "wrap" });
        }
        return table;
    }

    void PageHeader(string title, string subtitle)
    {
        TableLayoutPanel header = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1, Margin = Ui.P(0, 24, 0, 18), BackColor = Ui.Page, Padding = Padding.Empty };
        header.Controls.Add(new Label { Text = title, UseMnemonic = false, AutoSize = true, Font = Ui.Semi(18),
            ForeColor = Ui.Ink, Margin = Ui.P(0, 0, 0, 4) });
        Label sub = Paragraph(subtitle);
        sub.Font = Ui.Text(10.5f);
        sub.Margin = Padding.Empty;
        header.Controls.Add(sub);
        // Added straight to pages, so it appears after whatever was added before.
        pages.Controls.Add(header);
    }

    CardPanel Card(string title, string description, params Control[] controls)
    { return Card(Color.Empty, title, description, controls); }

    CardPanel Card(Color accent, string title, string description, params Control[] controls)
    {
        CardPanel card = new CardPanel();
        card.Accent = accent;
        card.AutoSize = true; card.AutoSizeMode = AutoSizeMode.GrowAndShrink; card.ColumnCount = 1;
        // An accented card gets 4 more scaled pixels of left padding than a plain one (28 against
        // 24).
        card.Padding = Ui.P(accent == Color.Empty ? 24 : 28, 20, 24, 14); card.Margin = Ui.P(0, 0, 0, 16);
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        if (!string.IsNullOrEmpty(title))
            card.Controls.Add(new Label { Text = title, UseMnemonic = false, AutoSize = true, Font = Ui.Semi(13),
                ForeColor = Ui.Ink, Tag = "wrap", Margin = Ui.P(0, 0, 0, 6) });
        if (!string.IsNullOrEmpty(description)) card.Controls.Add(Paragraph(description));
        FlowLayoutPanel flow = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true, Margin = Padding.Empty, Padding = Padding.Empty, Tag = "fill", BackColor = Ui.Card };
        foreach (Control c in controls)
            if (c != null)
            {
                flow.Controls.Add(c);
                // An input spans the card: a fixed-width box reads as unfinished.
                string tag = c.Tag as string;
                if (tag == "field" || tag == "wide") flow.SetFlowBreak(c, true);
            }
        // A card given no controls keeps only its title and description, and the unused flow panel
        // is disposed.
        if (flow.Controls.Count > 0) card.Controls.Add(flow); else flow.Dispose();
        pages.Controls.Add(card);
        return card;
    }

    Control MarkedList(string[] items, bool numbered, Color color)
    {
        TableLayoutPanel list = new TableLayoutPanel { ColumnCount = 2, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Ui.P(0, 0, 0, 10), BackColor = Ui.Card, Tag = "fill" };
        // The marker column is 26 scaled pixels wide for numbers and 20 for bullets; the text
        // takes the rest.
        list.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, numbered ? Ui.S(26) : Ui.S(20)));
        list.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i < items.Length; i++)
        {
            // Numbers start at 1, so the third item reads "3.".
            list.Controls.Add(new Label { Text = numbered ? (i + 1) + "." : "•", AutoSize = true,
                Font = numbered ? Ui.Semi(10) : Ui.Body, ForeColor = numbered ? Ui.Blue : Ui.Muted,
                Margin = Ui.P(2, 0, 0, 8), UseMnemonic = false });
            Label text = Paragraph(items[i], color, numbered ? "numbered" : "bullet");
            text.Margin = Ui.P(0, 0, 0, 8);
            list.Controls.Add(text);
        }
        return list;
    }
}
