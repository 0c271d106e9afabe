/*
 * Builds the main window of the gateway manager. The window has a left navigation column, a top
 * bar with the machine name and a status pill, a scrolling page area with a custom scroll bar, and
 * a bottom status bar with a marquee and a details toggle. The constructor fixes the DPI scale
 * first, creates every control, and docks them. It then loads certificates, settings, profiles and
 * backups and opens the Start page. Outside preview mode it also filters messages, refreshes when
 * first shown, and polls every 15 seconds while no task is busy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;

sealed partial class GatewayManager
{
	GatewayManager()
	{
		// Ui.Scale is the device-pixel scale taken from the screen DPI, never below 1; at 144 DPI it
		// is 1.5. A forced scale keeps whatever Scale was set before this constructor ran.
		if (!scaleForced) { using (var probe = CreateGraphics()) Ui.Scale = Math.Max(1f, probe.DpiX / 96f); }
		AutoScaleMode = AutoScaleMode.None; // every pixel below is already in device pixels
		// BuildSide fills actions and nav and styles side, and the event lambdas below read these
		// fields, so everything is created before any layout call.
		actions = new List<Button>(); nav = new Dictionary<string, NavItem>(); focusHooked = new HashSet<Control>();
		output = new TextBox(); activity = new Label(); computerName = new Label(); computerCaption = new Label(); statusPill = new Pill();
		progress = new ProgressBar(); progressHost = new Panel(); detailsLink = new LinkLabel(); detailsPanel = new Panel();
		side = new Panel(); topBar = new Panel(); pages = new PagePanel(); viewport = new Panel();
		pageBar = new ThinScrollBar(); logBar = new ThinScrollBar();
		// About 60 frames a second for the scroll animation; the gateway's state is polled every 15 seconds.
		smooth = new System.Windows.Forms.Timer { Interval = 15 }; poll = new System.Windows.Forms.Timer { Interval = 15000 };
		fqdn = new UiTextBox(); backend = new UiTextBox(); user = new UiTextBox(); clients = new UiTextBox();
		wizComputerInput = new UiTextBox(); cfName = new UiTextBox();
		restrict = new CheckBox(); signRdp = new CheckBox();
		certificates = new UiCombo(); backups = new UiCombo(); wizCerts = new UiCombo(); wizName = new UiCombo(); cfComputer = new UiCombo();
		wizComputers = new UiListBox(); deviceOptions = new FlowLayoutPanel();
		redirect = new Dictionary<string, CheckBox>(); profiles = new DataGridView();
		installedGateway = "";
		packageDirectory = FindPackage();
		Text = "OT Cred RD Gateway Manager" + (Sys.UnsignedTestBuild ? "  —  TEST BUILD (unsigned payload allowed)" : "");
		// If the executable's icon cannot be extracted, the exception is swallowed and the form
		// keeps its default icon.
		try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
		Font = Ui.Body; BackColor = Ui.Page; ForeColor = Ui.Ink;
		StartPosition = FormStartPosition.CenterScreen;
		var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
		// The window starts at 1120×820 scaled, but never more than 94% of the working area of the
		// screen under the cursor, so on a 1366×728 area at Scale 1 it opens at 1120×684.
		Size = new Size(Math.Min(Ui.S(1120), (int)(wa.Width * .94)), Math.Min(Ui.S(820), (int)(wa.Height * .94)));
		// The minimum is 760×560 scaled, clipped to the working area; at Scale 1.5 it would be
		// 1140×840, which a 1366×728 area cuts to 1140×728.
		MinimumSize = new Size(Math.Min(Ui.S(760), wa.Width), Math.Min(Ui.S(560), wa.Height));
		var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

		BuildSide(version);
		var workspace = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Page };
		topBar.Dock = DockStyle.Top; topBar.Height = Ui.S(64); topBar.BackColor = Ui.Card;
		topBar.Paint += (s, e) => { using (var border = new Pen(Ui.Line)) e.Graphics.DrawLine(border, 0, topBar.Height - 1, topBar.Width, topBar.Height - 1); };
		computerCaption.Text = "This gateway"; computerCaption.Font = Ui.Text(9); computerCaption.ForeColor = Ui.Muted; computerCaption.AutoSize = true; computerCaption.UseMnemonic = false;
		computerName.Text = Environment.MachineName; computerName.Font = Ui.Semi(12.5f); computerName.ForeColor = Ui.Ink; computerName.AutoSize = false; computerName.AutoEllipsis = true; computerName.UseMnemonic = false;
		// AutoSize is off so AutoEllipsis can trim long names, so the height is measured from
		// "Ag", which covers ascenders and descenders, plus 2 scaled pixels.
		computerName.Height = TextRenderer.MeasureText("Ag", computerName.Font).Height + Ui.S(2);
		statusPill.Click += (s, e) => ShowPage("Start");
		topBar.Controls.Add(computerCaption); topBar.Controls.Add(computerName); topBar.Controls.Add(statusPill);
		// The pill's width follows its text, so the bar is laid out again both when it resizes and
		// when the pill changes size.
		topBar.Resize += (s, e) => LayoutTopBar(); statusPill.SizeChanged += (s, e) => LayoutTopBar();

		var bar = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(40), BackColor = Ui.Card, Padding = new Padding(Ui.S(28), 1, Ui.S(20), 0) };
		bar.Paint += (s, e) => { using (var border = new Pen(Ui.Line)) e.Graphics.DrawLine(border, 0, 0, bar.Width, 0); };
		activity.Text = "Ready"; activity.Dock = DockStyle.Fill; activity.TextAlign = ContentAlignment.MiddleLeft; activity.ForeColor = Ui.Muted; activity.UseMnemonic = false; activity.AutoEllipsis = true;
		progress.Style = ProgressBarStyle.Marquee; progress.MarqueeAnimationSpeed = 30; progress.Dock = DockStyle.Fill;
		progressHost.Dock = DockStyle.Right; progressHost.Width = Ui.S(150); progressHost.Padding = Ui.P(0, 15, 18, 15); progressHost.Visible = false; progressHost.Controls.Add(progress);
		detailsLink.Text = "Show details"; detailsLink.AutoSize = false; detailsLink.Width = Ui.S(104); detailsLink.Dock = DockStyle.Right; detailsLink.TextAlign = ContentAlignment.MiddleRight;
		detailsLink.LinkColor = Ui.Blue; detailsLink.ActiveLinkColor = Ui.BlueDown; detailsLink.LinkBehavior = LinkBehavior.HoverUnderline;
		detailsLink.LinkClicked += (s, e) => ShowDetails(!detailsPanel.Visible);
		// Docking is applied from the last-added control back to the first, so detailsLink takes
		// the far right, progressHost sits left of it, and activity fills what is left.
		bar.Controls.Add(activity); bar.Controls.Add(progressHost); bar.Controls.Add(detailsLink);
		BuildDetails();

		// pages grows and shrinks with its content inside viewport rather than scrolling itself;
		// the view moves through scrollY instead.
		pages.AutoScroll = false; pages.AutoSize = true; pages.AutoSizeMode = AutoSizeMode.GrowAndShrink; pages.FlowDirection = FlowDirection.TopDown; pages.WrapContents = false;
		pages.Padding = Ui.P(28, 0, 28, 0); pages.BackColor = Ui.Page; pages.Location = Point.Empty;
		viewport.Dock = DockStyle.Fill; viewport.BackColor = Ui.Page; viewport.Controls.Add(pages);
		viewport.Controls.Add(pageBar); pageBar.BringToFront();
		// The scroll bar reads total height, visible height and position through these delegates
		// each time it needs them, and a drag hands the new value to ScrollTo.
		pageBar.Area = viewport; pageBar.TotalOf = () => pages.Height; pageBar.PageOf = () => viewport.ClientSize.Height; pageBar.PositionOf = () => scrollY; pageBar.MoveTo = v => ScrollTo(v, false);
		// The bar is pinned to a strip 16 scaled pixels wide at the right edge, then cards are
		// refitted and the current scrollY is passed through ScrollTo again.
		viewport.Resize += (s, e) => { pageBar.Bounds = new Rectangle(viewport.ClientSize.Width - Ui.S(16), 0, Ui.S(16), viewport.ClientSize.Height); FitCards(); ScrollTo(scrollY, false); };
		pages.SizeChanged += (s, e) => { ScrollTo(scrollY, false); pageBar.Invalidate(); };
		// Each tick moves 35% of the remaining distance with integer division, and at least one
		// pixel toward the target. For a target 100 pixels away the steps are 35, 22, 15, 9, 6, 4,
		// 3, 2, 1, 1, then 1 and 1 once 35% of 2 rounds to zero.
		smooth.Tick += (s, e) => { var step = (scrollTarget - scrollY) * 35 / 100; if (step == 0) step = Math.Sign(scrollTarget - scrollY); ApplyScroll(scrollY + step); if (scrollY == scrollTarget) smooth.Stop(); };
		workspace.Controls.Add(viewport); workspace.Controls.Add(detailsPanel); workspace.Controls.Add(bar); workspace.Controls.Add(topBar);
		// side is added last, so it is docked first along the left edge and workspace fills the
		// rest; inside workspace, topBar and bar take their edges before viewport fills.
		Controls.Add(workspace); Controls.Add(side);
		SetupInputs();
		Resize += (s, e) => ApplyCompact();
		// Closing is cancelled while busy is set, so the window cannot close in the middle of a
		// task.
		FormClosing += (sender, e) => { if (busy) { Tell("A task is still running\n\nPlease wait for it to finish."); e.Cancel = true; } };

		statusPill.Set("Checking…", Ui.Muted, Ui.Page);
		// Any exception from reading PolicyExists is treated as no policy, so startup continues.
		bool hasPolicy = false; try { hasPolicy = GatewayOperations.PolicyExists; } catch { }
		RefreshCertificates();
		LoadSettings(hasPolicy, true);
		RefreshProfiles();
		RefreshBackups();
		// Preview mode gathers and applies the state once, synchronously, and never starts the
		// poll timer or the message filter.
		if (preview) { state = GatherState(); ApplyState(); }
		ApplyCompact();
		// Initial focus goes to the Start navigation item, and the details link is left out of the
		// tab order.
		ShowPage("Start"); detailsLink.TabStop = false; ActiveControl = nav["Start"];
		// This runs on every handle creation, so a recreated handle gets the title bar styling
		// again.
		HandleCreated += (s, e) => Ui.TitleBar(this);
		UserPreferenceChangedEventHandler themeChanged =
			(s, e) => { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(ReTheme)); };
		SystemEvents.UserPreferenceChanged += themeChanged;
		// SystemEvents is static and holds its handlers, so the handler is kept in a variable and
		// removed on close.
		FormClosed += (s, e) => SystemEvents.UserPreferenceChanged -= themeChanged;
		if (!preview)
		{
			// Passing this requires the form to implement IMessageFilter; the filter is removed
			// again when the form closes.
			Application.AddMessageFilter(this);
			FormClosed += (s, e) => Application.RemoveMessageFilter(this);
			Shown += (s, e) => RefreshAtStart();
			poll.Tick += (s, e) => { if (!busy) Refresher(); };
			poll.Start();
		}
	}
	/// <summary>
	/// Builds the left column: a brand block on top, one navigation item per PageList row, and a
	/// footer with the guide link and the version.
	/// </summary>
	void BuildSide(string version)
	{
		side.Dock = DockStyle.Left; side.BackColor = Ui.Card;
		side.Paint += (s, e) => { using (var border = new Pen(Ui.Line)) e.Graphics.DrawLine(border, side.Width - 1, 0, side.Width - 1, side.Height); };
		var brand = new Panel { Dock = DockStyle.Top, Height = Ui.S(92), BackColor = Ui.Card };
		var logo = BrandLockup();
		// With a logo, the tagline goes 4 scaled pixels below it and the brand block grows to fit;
		// without one, a single text title sits in the fixed 92-pixel block.
		if (logo != null)
		{
			var tagline = new Label { Text = "RD Gateway Manager", Font = Ui.Semi(9.5f), ForeColor = Ui.Muted, AutoSize = true, UseMnemonic = false, Location = new Point(Ui.S(21), Ui.S(22) + logo.Height + Ui.S(4)) };
			brandPicture = new PictureBox { Image = logo, Size = logo.Size, Location = new Point(Ui.S(20), Ui.S(22)), BackColor = Ui.Card, AccessibleName = "OT Cred", AccessibleRole = AccessibleRole.Graphic };
			brand.Controls.Add(brandPicture); brand.Controls.Add(tagline);
			brand.Height = tagline.Top + tagline.PreferredHeight + Ui.S(16);
		}
		else
		{
			brand.Controls.Add(new Label { Text = "OT Cred RD Gateway Manager", Font = Ui.Semi(12), ForeColor = Ui.Ink, AutoSize = true, UseMnemonic = false, Location = new Point(Ui.S(20), Ui.S(30)) });
		}
		// This local nav hides the field of the same name, which is why the dictionary is written
		// through this.nav.
		var nav = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Ui.Card, Padding = Ui.P(12, 6, 12, 0) };
		for (int i = 0; i < PageList.GetLength(0); i++)
		{
			var title = PageList[i, 0];
			var item = new NavItem(title, PageList[i, 1], PageList[i, 2]);
			// title is declared inside the loop body, so each click handler opens its own page.
			item.Click += (s, e) => ShowPage(title);
			// A repeated title would replace the earlier dictionary entry, while both items would
			// stay in the panel.
			this.nav[title] = item;
			nav.Controls.Add(item);
			actions.Add(item);
		}
		var footer = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(70), BackColor = Ui.Card, Padding = Ui.P(18, 8, 12, 12) };
		var guide = new LinkLabel { Text = "Open setup guide", AutoSize = true, Font = Ui.Semi(9.75f), LinkColor = Ui.Blue, ActiveLinkColor = Ui.BlueDown, LinkBehavior = LinkBehavior.HoverUnderline, Location = new Point(Ui.S(18), Ui.S(12)), UseMnemonic = false };
		guide.LinkClicked += (s, e) => Open(GuideUrl);
		// The arrow exists only if the icon font loads. It follows the guide link whenever that
		// link changes size, and clicking either one opens the guide.
		if (Ui.Icon(9f) != null) { var arrow = new Label { Text = "\uE8A7", Font = Ui.Icon(9), ForeColor = Ui.Blue, AutoSize = true, Cursor = Cursors.Hand }; arrow.Click += (s, e) => Open(GuideUrl); footer.Controls.Add(arrow); guide.SizeChanged += (s, e) => arrow.Location = new Point(guide.Right + Ui.S(2), guide.Top + Ui.S(3)); }
		var ver = new Label { Text = "Version " + version, Font = Ui.Text(9), ForeColor = Ui.Muted, AutoSize = true, Location = new Point(Ui.S(18), Ui.S(38)), UseMnemonic = false };
		footer.Controls.Add(guide); footer.Controls.Add(ver);
		// brand is added last, so it docks to the top first, the footer takes the bottom, and nav
		// fills the space between.
		side.Controls.Add(nav); side.Controls.Add(footer); side.Controls.Add(brand);
	}

	/// <summary>
	/// The reversed variant is chosen when the card colour's brightness is below 0.5, and the logo
	/// is drawn 132 scaled pixels wide.
	/// </summary>
	static Bitmap BrandLockup()
	{
		// The logo ships as two colour-specific PNGs rather than being recoloured at runtime.
		return BrandImage(Ui.Card.GetBrightness() < 0.5f ? "ot-cred-logo-reversed.png" : "ot-cred-logo.png", Ui.S(132));
	}

	/// <summary>
	/// Loads an embedded image by name and redraws it at the given width, keeping the aspect ratio.
	/// It returns null when the resource is absent or any step throws, and BuildSide handles that
	/// null by falling back to a text title.
	/// </summary>
	static Bitmap BrandImage(string name, int width)
	{
		try
		{
			using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
			{
				if (stream == null) return null;
				using (var source = Image.FromStream(stream))
				{
					// The height keeps the source proportions; for example, a 264×80 source drawn
					// at width 132 gives h = 40.
					int h = (int)Math.Round(source.Height * (double)width / source.Width);
					var lockup = new Bitmap(width, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
					using (var g = Graphics.FromImage(lockup))
					{
						// Flatten onto the exact panel colour first.
						g.Clear(Ui.Card);
						// High-quality bicubic sampling and pixel offsets keep thin logo strokes
						// smooth when the image is scaled.
						g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
						g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
						g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
						g.DrawImage(source, 0, 0, width, h);
					}
					return lockup;
				}
			}
		}
		catch (Exception) { return null; }
	}
}
