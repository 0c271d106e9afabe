/*
 * Builds and sizes the pages of the gateway management window. ShowPage clears the current page
 * and has one page builder add a header and cards to the pages panel. FitCards then sets every
 * card to one centred column width, and Fit applies width rules to nested controls according to
 * each one's string Tag. Page builders read shared form state, such as the latest GatewayState
 * snapshot, the update offer fields and the certificate lists. Their buttons run handlers that
 * check input, ask for confirmation and pass the work to Run. A fixed set of long-lived input
 * controls is detached before old pages are disposed, so those controls and their contents survive
 * page switches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class GatewayManager : Form, IMessageFilter
{
    /// <summary>
    /// Gives every top-level card in the pages panel the same width and centres it. For example, if
    /// the viewport is 1400 wide and the panel padding is 40, available is 1360. That clamps to
    /// Ui.S(1000), and the left margin is (1360 − cardWidth) / 2. When available is smaller than
    /// Ui.S(360), cards keep that minimum width and the margin becomes 0.
    /// </summary>
    private void FitCards()
    {
        int width = viewport.ClientSize.Width;
        // Nothing is sized until the viewport reports a positive width, so cards are never
        // squeezed to zero.
        if (width <= 0)
        {
            return;
        }

        // A centred column keeps cards comfortable to read on wide monitors.
        pages.MinimumSize = new Size(width, 0);
        // Setting both the minimum and maximum width to the viewport width pins the pages panel to
        // it exactly. A height of 0 in these sizes leaves the height unconstrained, so the panel
        // can grow as tall as its content.
        pages.MaximumSize = new Size(width, 0);
        // The panel's own horizontal padding is taken off first, so cardWidth and margin are
        // measured inside it.
        int available = width - pages.Padding.Horizontal;
        int cardWidth = Math.Max(Ui.S(360), Math.Min(available, Ui.S(1000)));
        // All leftover space goes into the left margin and the right margin is 0, which places the
        // card in the middle. If cardWidth exceeds available because of the minimum, Math.Max
        // stops the margin going negative.
        int margin = Math.Max(0, (available - cardWidth) / 2);

        // Layout is suspended while every card changes size, so the panel lays out once instead of
        // once per card.
        pages.SuspendLayout();
        try
        {
            foreach (Control control in pages.Controls)
            {
                // Controls tagged "spacer" are pinned to a fixed height. Every other card gets 0,
                // which means no height limit, so it grows to fit its content.
                int spacerHeight = control.Tag as string == "spacer" ? Ui.S(8) : 0;
                control.MinimumSize = new Size(cardWidth, spacerHeight);
                control.MaximumSize = new Size(cardWidth, spacerHeight);
                // Only the left margin is replaced. The card's own top and bottom margins are
                // kept, so the vertical spacing between cards is unchanged.
                control.Margin = new Padding(margin, control.Margin.Top, 0, control.Margin.Bottom);
                // Nested controls are fitted to the card's inner width, which is the card width
                // minus its horizontal padding.
                Fit(control, cardWidth - control.Padding.Horizontal);
            }
        }
        finally
        {
            // The finally block makes sure layout resumes even if sizing a card throws, so the
            // panel is never left suspended.
            pages.ResumeLayout(true);
        }
    }

    /// <summary>
    /// Walks parent's descendants and sets widths according to each control's Tag, passing the same
    /// inner width down every level. Nested containers therefore get no further padding deduction.
    /// Controls with no matching tag keep their size, but their children are still visited.
    /// </summary>
    private void Fit(Control parent, int inner)
    {
        foreach (Control control in parent.Controls)
        {
            string tag = control.Tag as string;
            if (tag == "wrap")
            {
                // A maximum width with height 0 lets an auto-sized control wrap its text at that
                // width. The Ui.S(780) cap keeps lines readable on wide cards.
                control.MaximumSize = new Size(Math.Min(inner, Ui.S(780)), 0);
            }
            else if (tag == "fill")
            {
                // "fill" controls are pinned to exactly the inner width in both directions, so
                // they span the card.
                control.MinimumSize = new Size(inner, 0);
                control.MaximumSize = new Size(inner, 0);
            }
            else if (tag == "field")
            {
                // "field" inputs get a fixed width up to Ui.S(440), and "wide" inputs below get up
                // to Ui.S(720). Both shrink to inner on narrow cards.
                control.Width = Math.Min(inner, Ui.S(440));
            }
            else if (tag == "wide")
            {
                control.Width = Math.Min(inner, Ui.S(720));
            }
            else if (tag == "bullet" || tag == "numbered")
            {
                // Keep this step's text inside the card, away from the edges.
                control.MaximumSize = new Size(Math.Max(Ui.S(160), Math.Min(inner, Ui.S(800)) - Ui.S(tag == "bullet" ? 20 : 26)), 0);
            }
            // The profiles grid always gets the full inner width, whatever its tag. It is matched
            // by reference because the same grid instance is reused on every Connection files
            // page.
            if (Object.ReferenceEquals(control, profiles))
            {
                control.Width = inner;
            }
            // Recursion stops at grids, combo boxes and UiButton, so only ordinary containers are
            // walked and the children those three controls hold are left alone.
            if (control.HasChildren && !(control is DataGridView) && !(control is ComboBox) && !(control is UiButton))
            {
                Fit(control, inner);
            }
        }
    }

    /// <summary>
    /// A plain page switch always starts at the top.
    /// </summary>
    private void ShowPage(string name)
    {
        ShowPage(name, false);
    }

    private void ShowPage(string name, bool keepScroll)
    {
        // No page is rebuilt while an operation is running. The early return also leaves the nav
        // selection and currentPage as they were.
        if (busy)
        {
            return;
        }
        // The scroll offset is kept only when the same page is shown again with keepScroll. For
        // example, rebuilding Start after a status refresh keeps scrollY, while moving from Start
        // to Settings scrolls to 0.
        int wanted = keepScroll && name == currentPage ? scrollY : 0;
        currentPage = name;
        foreach (NavItem item in nav.Values)
        {
            // Nav items are matched by Title, so a nav title must equal the page name that
            // ShowPageCore recognises for its item to light up.
            item.Selected = item.Title == name;
            item.Invalidate();
        }

        pages.SuspendLayout();
        try
        {
            // The page is built and then fitted inside one suspended layout, so its cards first
            // appear already at their final size.
            ShowPageCore(name);
            FitCards();
        }
        finally
        {
            pages.ResumeLayout(true);
        }
        // The viewport is laid out before scrolling, so the new content size is known when
        // ScrollTo runs.
        viewport.PerformLayout();
        // Controls disposed with the old page are dropped from focusHooked before the new page's
        // controls are passed to AttachFocusScroll.
        focusHooked.RemoveWhere(c => c.IsDisposed);
        AttachFocusScroll(pages);
        // Scrolling comes last, after the rebuilt page has been laid out, so the offset applies to
        // the new content.
        ScrollTo(wanted, false);
    }

    private void ShowPageCore(string name)
    {
        // Detach the long-lived controls from their pages before the pages are disposed.
        Control[] longLived = {
            fqdn, backend, user, clients, restrict, signRdp, certificates, backups, wizCerts,
            wizName, cfComputer, wizComputers, wizComputerInput, cfName, deviceOptions, profiles
        };
        // Disposing a page also disposes its child controls. These fields are reused by later page
        // builds, so they are removed from their current parent first to keep them alive.
        foreach (Control control in longLived)
        {
            if (control.Parent != null)
            {
                control.Parent.Controls.Remove(control);
            }
        }
        // The control list is copied to an array first, because removing pages while enumerating
        // pages.Controls itself would change the collection being walked.
        foreach (Control page in pages.Controls.Cast<Control>().ToArray())
        {
            pages.Controls.Remove(page);
            page.Dispose();
        }
        // Buttons that belonged to the disposed pages are removed from actions, so the list holds
        // only buttons on the page now shown.
        actions.RemoveAll(button => button.IsDisposed);

        // Names are compared exactly. Any name not listed here, including "Maintenance", builds
        // the maintenance page.
        if (name == "Start")
        {
            StartPage();
        }
        else if (name == "Connection files")
        {
            FilesPage();
        }
        else if (name == "Settings")
        {
            SettingsPage();
        }
        else if (name == "Certificates")
        {
            CertificatesPage();
        }
        else
        {
            MaintenancePage();
        }

        // A little extra space at the end keeps the last card clear of the edge.
        pages.Controls.Add(new Panel { Height = Ui.S(8), Margin = Padding.Empty, BackColor = Ui.Page, Tag = "spacer" });
    }

    /// <summary>
    /// Builds the Start page from the state snapshot. The first status card is chosen by the first
    /// matching case, in this order: still checking, read error, not installed, not active, service
    /// stopped, certificate expiring, then ready. So a stopped service hides a certificate warning,
    /// for example. Three numbered step cards and the follow-up cards come after it.
    /// </summary>
    private void StartPage()
    {
        PageHeader("Start", "Set up this server so people can reach their office computers from anywhere and sign in with the OT Auth app.");
        // The state is read once into a local, so every card on this page reflects the same
        // snapshot.
        GatewayState s = state;
        Button again = null;
        // again is declared before it is assigned so the lambda captures the variable. When
        // clicked, CheckAgain receives the button it belongs to.
        again = Button("Check again", () => CheckAgain(again), false, "\uE72C");

        if (s == null)
        {
            Card("Checking this gateway…", "OT Cred is reading the RD Gateway settings, the certificate and the OT Cred plug-in. This takes a few seconds.");
        }
        else if (s.Error.Length > 0)
        {
            Card(Ui.RedMark, "Cannot read the gateway settings",
                s.Error + "\n\nIf this stays, open Maintenance, click Collect logs (24 h) and send the result to support@gateway-vendor.example.",
                again);
        }
        else if (!s.Installed)
        {
            Card(Ui.AmberMark, "Next step: set up the gateway",
                "Work through the three steps below, then click Set up the gateway. It takes about a minute, and Windows is not restarted.",
                again);
        }
        else if (!s.Active)
        {
            Card(Ui.AmberMark, "Next step: turn on OT Cred sign-in",
                "OT Cred is installed, but RD Gateway does not use it yet, so connection files do not work. Click Set up the gateway to switch RD Gateway to OT Cred.",
                Button("Set up the gateway", WizardFinish, true), again);
        }
        else if (!s.ServiceRunning)
        {
            Card(Ui.RedMark, "The RD Gateway service is not running",
                "No one can connect through this gateway until it runs again. Click Set up the gateway to repair and restart it.",
                Button("Set up the gateway", WizardFinish, true),
                Button("Open Windows services", () => Open("services.msc"), false), again);
        }
        else if (s.CertExpiresSoon)
        {
            // The colour and wording depend on whether the certificate has already expired or is
            // still only close to expiry.
            Card(s.CertExpired ? Ui.RedMark : Ui.AmberMark,
                (s.CertExpired ? "The gateway certificate expired on " : "The gateway certificate expires on ") + s.CertExpires.Value.ToString("d MMM yyyy"),
                "Get the renewed certificate from your certificate provider. In step 1, click Add certificate file…, pick the new certificate, then click Set up the gateway. Connection files keep working.",
                again);
        }
        else
        {
            Card(Ui.GreenMark,
                "This gateway is ready",
                "People connect to " + s.Gateway + " and can reach " + Names(s.Targets) + ". Connection files in use: " + s.Files + ".",
                Button("Create a connection file", () => ShowPage("Connection files"), true, "\uE8A5"), again);
        }

        // Step 1 counts as done only if the gateway is installed, a certificate name is known and
        // it is not close to expiry.
        bool certOk = s != null && s.Installed && s.CertName.Length > 0 && !s.CertExpiresSoon;
        // This text is shown when step 1 is not done. Expiry wording comes first. Otherwise the
        // hint depends on wizCertList: an empty list asks for a certificate file to be added, and
        // a non-empty list asks for one to be picked.
        string certStatus = s != null && s.CertExpiresSoon
            ? (s.CertExpired ? "The certificate expired on " : "The certificate expires on ") + s.CertExpires.Value.ToString("d MMM yyyy") + ". Add the renewed certificate and pick it."
            : (wizCertList.Count == 0 ? "Not done yet: add your certificate file." : "Not done yet: pick your certificate.");
        // While the state is unknown, null is passed instead of a status line.
        Card(certOk ? Ui.GreenMark : Ui.Blue, "Step 1 · Certificate",
            "Your company's certificate for the gateway address, from a certificate provider (often a .pfx file). If it is already on this server, just pick it. Self-signed certificates are not listed: people's PCs would not trust them.",
            s == null ? null : State(certOk, certOk ? "Done: the gateway uses " + s.CertName + ", valid until " + s.CertExpires.Value.ToString("d MMM yyyy") + "." : "", certStatus),
            FieldLabel("Certificate"), wizCerts, Button("Add certificate file…", ImportCertificateFile, wizCertList.Count == 0, "\uE710"));

        // Step 2 is done once the installed gateway has an address.
        bool nameOk = s != null && s.Installed && s.Gateway.Length > 0;
        Card(nameOk ? Ui.GreenMark : Ui.Blue, "Step 2 · Gateway address",
            "The address people connect to from outside. It must be in the certificate and point to this server, or to the router or firewall in front of it. If it starts with *, replace * with the name you use, for example rdg01.",
            s == null ? null : State(nameOk, nameOk ? "Done: people connect to " + s.Gateway + "." : "", "Not done yet."),
            FieldLabel("Gateway address"), wizName);

        // Step 3 needs at least one target computer, but its mark turns green only when the
        // gateway is also active.
        bool computersOk = s != null && s.Installed && s.Targets.Count > 0;
        Card(computersOk && s.Active ? Ui.GreenMark : Ui.Blue, "Step 3 · Computers",
            "The office computers people may connect to, by the name this server uses to reach them. Each one needs OT Cred. Add as many as you need, then click Set up the gateway.",
            s == null ? null : State(computersOk, computersOk ? "Done: " + Count(s.Targets.Count, "computer") + ": " + Names(s.Targets) + "." : "", "Not done yet."),
            FieldLabel("Computer name"), Inline(wizComputerInput, Button("Add", AddComputer, false, "\uE710"), Button("Remove selected", RemoveComputer, false)),
            wizComputers,
            Button("Set up the gateway", WizardFinish, s == null || !s.Ready),
            Button("Save computer list only", SaveComputers, false));

        // With no state, an empty address list is used. The fact row then shows the fallback text
        // and no Copy button is added.
        List<string> addresses = s != null ? s.Addresses : new List<string>();
        Card("Then, on each computer",
            "Turn on sign-in through this gateway on every office computer, then create a connection file for each person.",
            Facts(new[] { new[] { "Address for your computers", addresses.Count > 0 ? String.Join(" or ", addresses) : "This server's local IP address" } }),
            MarkedList(new[] {
                "On the office computer, open OT Cred Device Manager › Remote access.",
                "In Sign-in through the RD Gateway, enter the address for your computers as the RD Gateway address and click Turn on.",
                "Back here, open Connection files and create a file for each person."
            }, true, Ui.Ink),
            addresses.Count > 0 ? Button("Copy address", () => Copy(String.Join("\r\n", addresses), "Address"), false, "\uE8C8") : null);

        // The About card needs the state snapshot, so it is left out while the first check is
        // still running.
        if (s != null)
        {
            AboutCard(s);
        }
    }

    /// <summary>
    /// The same rows are shown in the card and copied as text, as "label: value" lines joined with
    /// CRLF. The update suffix appears only when an offer with a newer version than the installed
    /// one is known.
    /// </summary>
    private void AboutCard(GatewayState s)
    {
        Version gateway = GatewayUpdate.InstalledVersion;
        var rows = new List<string[]>
        {
            new[] { "Computer", Environment.MachineName },
            new[] { "Gateway address", s.Installed && s.Gateway.Length > 0 ? s.Gateway : "Not set up yet" },
            new[] { "Certificate", s.CertName.Length > 0 ? s.CertName + ", valid until " + s.CertExpires.Value.ToString("d MMM yyyy") : "None bound to RD Gateway" },
            new[] { "Connection files in use", s.Installed ? s.Files.ToString() : "None" },
            new[] { "Daily maintenance", s.TaskScheduled ? "Scheduled at 03:30" : "Not scheduled" },
            new[] { "OT Cred RD Gateway", gateway.ToString(4) + (offer != null && offer.Version > gateway ? " (version " + offer.VersionText + " is available)" : "") },
            new[] { "Windows", WindowsVersion() }
        };
        Card("About this gateway",
            "Support may ask for these details. They contain no passwords or keys.",
            Facts(rows),
            Button("Copy details", () => Copy(String.Join("\r\n", rows.Select(r => r[0] + ": " + r[1])), "Details"), false, "\uE8C8"));
    }

    /// <summary>
    /// Reads the Windows version once and caches it in the static windowsVersion, so later calls
    /// return the cached value. The text has the form "ProductName DisplayVersion (build
    /// CurrentBuild.UBR)". Missing registry values convert to empty strings, and Trim removes the
    /// trailing space when DisplayVersion is absent.
    /// </summary>
    private static string WindowsVersion()
    {
        if (windowsVersion != null)
        {
            return windowsVersion;
        }
        try
        {
            // The 64-bit registry view is opened explicitly, so a 32-bit process also reads the
            // native CurrentVersion values.
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                windowsVersion = (Convert.ToString(key.GetValue("ProductName")) + " " + Convert.ToString(key.GetValue("DisplayVersion"))).Trim()
                    + " (build " + Convert.ToString(key.GetValue("CurrentBuild")) + "." + Convert.ToString(key.GetValue("UBR")) + ")";
            }
        }
        catch (Exception)
        {
            // Any failure, including a missing key that makes GetValue throw, falls back to
            // Environment.OSVersion. That result is cached too.
            windowsVersion = Environment.OSVersion.VersionString;
        }
        return windowsVersion;
    }

    /// <summary>
    /// Builds the Connection files page. The status hint appears only when the computer list is
    /// empty, which happens before the gateway has targets.
    /// </summary>
    private void FilesPage()
    {
        PageHeader("Connection files", "A connection file lets one person reach one computer through this gateway. They double-click it, choose OT Cred on the sign-in screen and scan the QR with OT Auth.");
        Card("Create a connection file",
            "Make one file per person and computer, and send it privately, not by a public link. The first time, Windows asks the person for their password once. A signed file shows your company name instead of \"Unknown publisher\".",
            cfComputer.Items.Count > 0 ? null : State(false, "", "Set up the gateway on the Start page first, and add the computers people may connect to."),
            FieldLabel("Computer"), cfComputer,
            FieldLabel("For (person or device)"), cfName,
            signRdp,
            Button("Create connection file…", CreateConnectionFile, true, "\uE8A5"));

        // With no rows, only a message and a refresh button are shown. The Stop and Select all
        // buttons appear only when there are files to act on.
        if (profiles.RowCount == 0)
        {
            Card("Connection files in use", null,
                Paragraph("No connection files are in use yet.", Ui.Muted, "fill"),
                Button("Refresh list", () => RefreshFiles(), false, "\uE72C"));
        }
        else
        {
            Card("Connection files in use",
                "Select one or more files (Ctrl+click or Shift+click), then click Stop. A stopped file stops working at once and cannot be turned on again.",
                Button("Stop selected files…", StopSelectedFiles, UiKind.Danger),
                Button("Select all", () => profiles.SelectAll(), false),
                Button("Refresh list", () => RefreshFiles(), false, "\uE72C"),
                profiles);
        }

        Card("Change an existing file",
            "Give a file you made earlier this gateway's device options (Settings › Device options), or sign it with the gateway certificate.",
            Button("Apply device options to a file…", ApplyOptionsToFile, false),
            Button("Sign a file…", SignFile, false));
    }

    /// <summary>
    /// Builds the Settings page for manual administration. The Gateway card reuses the long-lived
    /// fqdn, backend, user and certificates controls, so values typed there survive page switches.
    /// </summary>
    private void SettingsPage()
    {
        PageHeader("Settings", "Advanced settings for IT staff. For normal setup, use the Start page. Every change takes a backup first, and Windows is never restarted.");
        Card("Gateway",
            "Filled in from the installed gateway. Leave Backend computer and Gateway user empty to use this computer and the current account.",
            FieldLabel("Gateway address (DNS name)"), fqdn,
            FieldLabel("Backend computer"), backend,
            FieldLabel("Gateway user"), user,
            FieldLabel("Certificate"), certificates,
            Button("Load installed settings", () => LoadSettings(true), false),
            Button("Save settings", SaveSettings, false),
            Button("Refresh certificates", () => RefreshCertificates(), false, "\uE72C"));
        Card("Client IP restriction",
            "When this is on, the gateway accepts connections only from the public addresses people connect from. Turn it off for people on changing networks: they still need their connection file and the QR sign-in.",
            restrict,
            FieldLabel("Client IP addresses, separated by commas"), clients);
        Card("Device options",
            "What a remote session may use on the person's own PC. New connection files get these options. Apply device options also saves them in the gateway now; users, keys and existing files are unchanged.",
            deviceOptions,
            Button("Apply device options", ApplyDeviceOptions, false));
        Card("Install and activate",
            "Install / repair + activate binds the certificate, registers the OT Cred plug-in, switches RD Gateway to it and restarts the RD Gateway service. A matching policy and its keys are kept; different settings are refused. Inspect shows the current configuration under Show details and changes nothing.",
            Button("Install / repair + activate", InstallActivate, true),
            Button("Activate only", ActivateOnly, false),
            Button("Update plug-in only", UpdatePluginOnly, false),
            Button("Inspect", () => { GatewaySettings s = SettingsLoose(); Run("Inspect", ops => ops.Inspect(s)); }, false));
        Card(Ui.RedMark, "Reset or rename the gateway",
            "Apply / reset configuration creates new signing keys: every existing connection file stops working and open connections drop. Change gateway name keeps the keys but clears the permanent connection files, so you create new ones afterwards.",
            Button("Apply / reset configuration…", ResetConfiguration, UiKind.Danger),
            Button("Change gateway name…", ChangeGatewayName, UiKind.Danger));
    }

    /// <summary>
    /// Builds the Certificates page. The certificates combo box is the same instance shown on the
    /// Settings page, so a selection made on one page shows on the other.
    /// </summary>
    private void CertificatesPage()
    {
        PageHeader("Certificates", "The gateway needs a publicly trusted certificate for its address, with its private key, in this computer's certificate store. OT Cred never trusts a root certificate automatically.");
        Card("Gateway certificate",
            "Import a .pfx file with its password, or PEM files: the certificate, its private key and, if separate, the chain. Then pick it on the Start page and click Set up the gateway.",
            FieldLabel("Certificate"), certificates,
            Button("Import PFX…", ImportPfx, true, "\uE710"),
            Button("Import PEM…", ImportPem, false),
            Button("Export public certificate…", ExportPublic, false),
            Button("Open certificate store", () => Open(Sys.System32("certlm.msc")), false, "\uE8A7"));
        Card("Remote Desktop on this server",
            "Use the selected certificate for Remote Desktop on this server itself (port 3389), when the gateway server is also one of the office computers.",
            Button("Use for Remote Desktop on this server…", BindRdpCertificate, false));
        Card("Office computers",
            "Each office computer gets its Remote Desktop certificate in OT Cred Device Manager on that computer: Remote access › Certificate for Remote Desktop. Nothing is needed here.");
        Card("Lab only: trust a self-signed gateway certificate",
            "For a test gateway without a certificate from a provider. Trusts one pinned certificate for the current Windows user on this PC. Production gateways need no step on people's PCs.",
            Button("Trust lab certificate (this user)…", TrustLabCertificate, false));
    }

    /// <summary>
    /// Builds the Maintenance page. The update card has three states: an update is available
    /// (amber), the gateway is up to date after a successful check (green), or neutral when nothing
    /// is known yet or the check failed.
    /// </summary>
    private void MaintenancePage()
    {
        PageHeader("Maintenance", "Software updates, daily care, logs and roll back. Logs and the security audit are saved in " + Path.Combine(Sys.StateRoot, "diagnostics") + ".");

        Version installed = GatewayUpdate.InstalledVersion;
        // An update counts only when a known offer is newer than the installed version.
        bool updateAvailable = offer != null && offer.Version > installed;
        // Up to date needs a completed check with no error and no newer offer. Before any check,
        // both this and updateAvailable are false.
        bool upToDate = offerChecked && offerError.Length == 0 && !updateAvailable;
        // Latest is described in this order: not yet checked, check error, no offer, then the
        // offer's version text.
        string latest = !offerChecked ? "Not checked yet" : offerError.Length > 0 ? "Unknown (" + offerError + ")" : offer == null ? "No update published" : offer.VersionText;
        bool auto = AutoUpdateOn();
        Card(updateAvailable ? Ui.AmberMark : upToDate ? Ui.GreenMark : Color.Empty,
            updateAvailable ? "An update is available" : upToDate ? "OT Cred RD Gateway is up to date" : "Software update",
            "New versions come from updates.gateway-vendor.example and are installed only with a valid Gartavo signature and the published SHA-256. Installing restarts RD Gateway once, so open connections drop for a few seconds. Settings, keys, connection files and certificates are kept.",
            Facts(new[] { new[] { "Installed", installed.ToString(4) }, new[] { "Latest", latest }, new[] { "Automatic updates", auto ? "On" : "Off" } }),
            upToDate ? null : Button("Install update now", InstallUpdate, updateAvailable),
            Button("Check for update", CheckForUpdate, !updateAvailable, "\uE72C"));
        Card("Automatic updates",
            "When this is on (recommended), the daily maintenance at 03:30 installs signed updates while no one is connected. When it is off, this gateway updates only when an administrator clicks Install update now.",
            auto ? null : Button("Turn automatic updates on", () => SetAutoUpdate(true), true),
            auto ? Button("Turn automatic updates off", () => { if (Confirm("Turn automatic updates off?\n\nThis gateway then updates only when an administrator clicks Install update now.", "Turn off")) { SetAutoUpdate(false); } }, false) : null);

        // The schedule status and the Schedule button's flag are both taken from this snapshot.
        // With no state, no status line is shown.
        GatewayState s = state;
        Card("Daily maintenance",
            "A task runs every day at 03:30 as SYSTEM. It removes expired session records, renews the signing key 30 days before it expires and installs signed updates.",
            s == null ? null : State(s.TaskScheduled, "Scheduled: every day at 03:30.", "Not scheduled. Click Schedule maintenance task."),
            Button("Run maintenance now", () => Run("Run maintenance", ops => ops.Maintenance()), false),
            Button("Schedule maintenance task", () => Run("Schedule maintenance task", ops => ops.InstallMaintenanceTask()), s != null && !s.TaskScheduled),
            Button("Renew signing key now…", () => { if (Confirm("Renew the gateway signing key now?\n\nConnection files keep working.", "Renew key")) { Run("Renew signing key", ops => ops.RotateKey()); } }, false),
            Button("Repair service access", () => Run("Repair service access", ops => ops.EnsureWorkerAccess()), false));

        Card("Help from support",
            "Collect logs gathers this gateway's logs of the last 24 hours. Security audit checks its security settings. Send the results to support@gateway-vendor.example.",
            Button("Collect logs (24 h)", () => Run("Collect logs", ops => ops.CollectLogs(24)), true),
            Button("Security audit", () => Run("Security audit", ops => ops.SecurityAudit()), false),
            Button("Open diagnostics folder", () => OpenFolder(Path.Combine(Sys.StateRoot, "diagnostics")), false, "\uE8A7"),
            Button("Show details", () => ShowDetails(true), false));

        Card("Roll back",
            "Every change takes a backup first. Rolling back restores the RD Gateway plug-in selections and OT Cred's registry state from the backup you pick.",
            FieldLabel("Backup"), backups,
            Button("Roll back to selected backup…", RollBack, UiKind.Danger),
            Button("Open backups folder", () => OpenFolder(Sys.BackupRoot), false, "\uE8A7"),
            Button("Refresh list", () => RefreshBackups(), false, "\uE72C"));

        // The removal card appears only when the state reports the old gateway.
        if (s != null && s.GartavoPresent)
        {
            Card(Ui.RedMark, "Old Gartavo RD Gateway 2.1 found",
                "It uses the same plug-in IDs, so it must be removed before OT Cred can be installed. Everything is archived first in C:\\ProgramData\\OTCred\\Archive, so it can be restored.",
                Button("Remove old Gartavo gateway…", RemoveGartavoGateway, UiKind.Danger));
        }
    }

    /// <summary>
    /// Adds the typed computer name to the wizard list. Empty input is ignored. A name must be 1 to
    /// 180 letters, digits, dots or dashes; otherwise the input is kept for correction. Duplicates
    /// are skipped case-insensitively, so "PC01" is not added when "pc01" is listed, but the box is
    /// still cleared.
    /// </summary>
    private void AddComputer()
    {
        string name = wizComputerInput.Text.Trim();
        if (name == "")
        {
            return;
        }
        if (!Regex.IsMatch(name, "^[a-zA-Z0-9.-]{1,180}$"))
        {
            Tell("Check the computer name\n\nUse the computer's name: letters, numbers, dots and dashes, for example pc01 or pc01.office.example.com.");
            return;
        }
        if (!wizComputers.Items.Cast<object>().Any(i => String.Equals(Convert.ToString(i), name, StringComparison.OrdinalIgnoreCase)))
        {
            wizComputers.Items.Add(name);
        }
        wizComputerInput.Clear();
        wizComputerInput.Focus();
    }

    /// <summary>
    /// Removes only the selected entry. With nothing selected, it explains what to do and changes
    /// nothing.
    /// </summary>
    private void RemoveComputer()
    {
        if (wizComputers.SelectedItem == null)
        {
            Tell("Select a computer first\n\nClick a computer in the list, then click Remove selected.");
            return;
        }
        wizComputers.Items.Remove(wizComputers.SelectedItem);
    }

    /// <summary>
    /// The list is copied before the checks. The checks then run in order: an existing policy, at
    /// least one computer, then confirmation, and the captured copy is what Run saves.
    /// </summary>
    private void SaveComputers()
    {
        List<string> list = wizComputers.Items.Cast<object>().Select(Convert.ToString).ToList();
        if (!GatewayOperations.PolicyExists)
        {
            Tell("Set up the gateway first\n\nClick Set up the gateway. It saves the computer list too.");
            return;
        }
        if (list.Count == 0)
        {
            Tell("Add a computer first\n\nThe gateway needs at least one computer people may connect to.");
            return;
        }
        if (Confirm("Save this list of computers?\n\n" + String.Join(", ", list) + "\n\nConnection files for computers you removed stop working.", "Save list"))
        {
            Run("Save computer list", ops => ops.SetComputers(list));
        }
    }

    /// <summary>
    /// Rebuilds the gateway-name choices from the DNS names in the selected certificate. Exact
    /// names come before wildcard names, and OrderBy keeps the certificate's order within each
    /// group. The shown text is then chosen in this order: a name the user edited, the installed
    /// gateway name, the first choice, or the previous text.
    /// </summary>
    private void FillNames()
    {
        // The current text is captured before the items are cleared, so a name the user typed can
        // be put back.
        string typed = wizName.Text;
        wizName.Items.Clear();
        // The index is checked against wizCertList so a selection that does not match the
        // certificate list adds no names.
        if (wizCerts.SelectedIndex >= 0 && wizCerts.SelectedIndex < wizCertList.Count)
        {
            foreach (string name in Sys.DnsNames(wizCertList[wizCerts.SelectedIndex]).OrderBy(n => n.StartsWith("*") ? 1 : 0))
            {
                // Contains compares exactly, so names differing only in letter case can both
                // appear.
                if (!wizName.Items.Contains(name))
                {
                    wizName.Items.Add(name);
                }
            }
        }
        KeepInstalledName();

        if (nameEdited && typed != "")
        {
            wizName.Text = typed;
        }
        else if (installedGateway.Length > 0)
        {
            wizName.Text = installedGateway;
        }
        else if (wizName.Items.Count > 0)
        {
            wizName.SelectedIndex = 0;
        }
        else
        {
            wizName.Text = typed;
        }
    }

    /// <summary>
    /// Puts the installed gateway name at the top of the choices when no entry matches it
    /// case-insensitively. The text is saved first and put back if inserting the item changed it.
    /// </summary>
    private void KeepInstalledName()
    {
        if (installedGateway.Length == 0
            || wizName.Items.Cast<object>().Any(i => String.Equals(Convert.ToString(i), installedGateway, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        string typed = wizName.Text;
        wizName.Items.Insert(0, installedGateway);
        if (wizName.Text != typed)
        {
            wizName.Text = typed;
        }
    }

    /// <summary>
    /// Imports a certificate chosen in a file dialog. .pfx and .p12 files are imported with a
    /// password. Any other file is read as PEM text, and a separate key file is requested when it
    /// has no private key block. Each import runs through Run and then selects the new certificate
    /// by thumbprint.
    /// </summary>
    private void ImportCertificateFile()
    {
        using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Certificate files|*.pfx;*.p12;*.pem;*.crt;*.cer|All files|*.*", Title = "Choose your certificate file" })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            string path = dialog.FileName;
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".pfx" || extension == ".p12")
            {
                string password = Ask("Certificate password", "Password of this certificate file. It is not saved.", "", true);
                // A null password means the prompt was cancelled. An empty password still goes
                // ahead with the import.
                if (password == null)
                {
                    return;
                }
                // The new certificate is selected inside the Run callback, right after ImportPfx
                // returns its thumbprint.
                Run("Add certificate", ops => { string thumbprint = ops.ImportPfx(path, password); SelectCertificate(thumbprint); });
                return;
            }

            string key = null;
            // The whole file is read as text and searched for the end of a PEM private key header.
            // A file without that marker, such as a binary certificate, leads to the prompt for a
            // separate key file.
            if (!File.ReadAllText(path).Contains("PRIVATE KEY-----"))
            {
                Tell("Now choose the private key file\n\nThis file has the certificate but not its private key. Choose the private key file next (often named .key).");
                // The key dialog opens in the certificate's folder, where the matching key file is
                // often found.
                using (OpenFileDialog keyDialog = new OpenFileDialog { Filter = "Private key|*.pem;*.key;*.txt", Title = "Choose the matching private key file", InitialDirectory = Path.GetDirectoryName(path) })
                {
                    if (keyDialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    key = keyDialog.FileName;
                }
            }
            // key stays null when the certificate file contained its own private key, so one file
            // can supply both.
            Run("Add certificate", ops => { string thumbprint = ops.ImportPem(path, key, null); SelectCertificate(thumbprint); });
        }
    }
}
