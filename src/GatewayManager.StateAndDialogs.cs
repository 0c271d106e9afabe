/*
 * Loads the machine snapshot that the window paints from, and shapes the messages and dialogs it
 * shows. GatherState touches no controls, so it can run off the window's thread; its result goes
 * in the shared state field, which ApplyState reads to set the status pill and prefill the wizard.
 * LoadDemo fills that same field and every list with invented data instead. The refresh methods
 * rebuild the profile grid, the computer drop-down and the backup list, reporting read failures
 * through Write. Split, Shorten and FirstLine turn raw text into a heading and body for UiDialog
 * or the single-line prompt from BuildAsk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

// The OT Cred Gateway Manager.
//
// A window with a side bar of page buttons and a scrolling stack of cards.
// Screens paint from an in-memory snapshot of the machine, which is read on a
// worker thread so the window never stops answering.
sealed partial class GatewayManager : Form, IMessageFilter
{
    // Screenshot mode only: plausible machine data, and none of the Windows calls.
    private void LoadDemo()
    {
        // Create returns a certificate with only the public key, so wildcard stays usable after
        // the keys and the issuer are disposed when these blocks end.
        X509Certificate2 wildcard;
        using (RSA authority = RSA.Create(2048))
        using (RSA leaf = RSA.Create(2048))
        {
            CertificateRequest ca = new CertificateRequest("CN=Example Issuing CA", authority,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the self-signed root as a certificate authority with no path-length limit;
            // CertificateRequest.Create refuses an issuer that lacks this CA basic constraint.
            ca.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using (X509Certificate2 issuer = ca.CreateSelfSigned(DateTimeOffset.Now.AddYears(-1),
                                                                 DateTimeOffset.Now.AddYears(5)))
            {
                CertificateRequest req = new CertificateRequest("CN=*.example.com", leaf,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
                san.AddDnsName("*.example.com");
                san.AddDnsName("example.com");
                req.CertificateExtensions.Add(san.Build(false));
                // The leaf's validity must lie inside the issuer's window, which runs from one
                // year back to five years ahead, or Create throws; the byte array is the serial
                // number.
                wildcard = req.Create(issuer, DateTimeOffset.Now.AddDays(-60),
                    new DateTimeOffset(2027, 8, 31, 12, 0, 0, TimeSpan.Zero), new byte[] {1, 35, 69, 103});
            }
        }

        // One list backs both state.Targets and the computer-files drop-down below, so the two
        // show the same computers.
        List<string> targets = new List<string>
        {
            "pc01.office.example.com", "pc02.office.example.com", "pc03.office.example.com"
        };
        // Every flag is true and Error is left untouched, so ApplyState passes its setup and
        // stopped-service branches.
        state = new GatewayState
        {
            Installed = true,
            Active = true,
            ServiceInstalled = true,
            ServiceRunning = true,
            TaskScheduled = true,
            Gateway = "rdg01.example.com",
            CertName = "*.example.com",
            CertThumbprint = wildcard.Thumbprint,
            CertExpires = wildcard.NotAfter,
            Files = 3,
            Targets = targets,
            Addresses = new List<string> { "10.0.0.5" },
        };

        // The order matters: the certificate list must be filled before SelectCertificate can find
        // the thumbprint. wizComputers is emptied because ApplyState only refills it when it is
        // empty.
        ListCertificates(new List<X509Certificate2> { wildcard });
        wizComputers.Items.Clear();
        ApplyState();
        SelectCertificate(wildcard.Thumbprint);

        fqdn.Text = "rdg01.example.com";
        cfName.Text = "Alex - laptop";
        computerName.Text = "RDG01";

        cfComputer.Items.Clear();
        foreach (string target in targets)
        {
            cfComputer.Items.Add(target);
        }
        cfComputer.SelectedIndex = 0;

        profiles.Rows.Clear();
        profiles.Rows.Add("Sam - home PC", "pc02.office.example.com", "2026-11-18 09:40", "5b9e0c7d2a4f4b8e9d1c3a6f8e2b7d40");
        profiles.Rows.Add("Jordan - laptop", "pc03.office.example.com", "2026-11-20 14:15", "a3c81f6e0d2b47c59e7a1b4d6f0c8e21");
        profiles.Rows.Add("Alex - laptop", "pc01.office.example.com", "2026-11-24 10:05", "e7d2b40a9c1f4e6b8a3d5c7e9f1b2a64");
        // Sized for exactly three rows: the header, three row heights and 2 pixels, the same
        // formula RefreshProfiles uses at its three-row minimum.
        profiles.Height = profiles.ColumnHeadersHeight + 3 * profiles.RowTemplate.Height + 2;
        profiles.ClearSelection();

        backups.Items.Clear();
        backups.Items.Add("20261124T043512118Z");
        backups.Items.Add("20261120T084459870Z");
        backups.SelectedIndex = 0;

        // Marks the update check as done, with an offer equal to the installed version and no
        // error text.
        offer = new UpdateOffer { Version = GatewayUpdate.InstalledVersion };
        offerError = "";
        offerChecked = true;
    }

    // ----------------------------------------------------------------------
    // Refreshing from the machine.

    // Selects the given certificate in both pickers - the certificate list and the
    // wizard's. Called from another thread, it first reloads the certificates on the
    // window's own thread.
    private void SelectCertificate(string thumbprint)
    {
        // Off the window's thread, this posts a reload and then a second call to itself, which
        // runs on the window's thread where InvokeRequired is false. BeginInvoke returns at once,
        // so the caller does not wait for the selection.
        if (InvokeRequired) { BeginInvoke((Action)(() => { RefreshCertificates(); SelectCertificate(thumbprint); })); return; }
        // Setting SelectedIndex can raise selection handlers that call back in here. The flag
        // turns those nested calls into no-ops, and the finally block clears it even if a handler
        // throws.
        if (selecting) { return; }
        selecting = true;
        try
        {
            // Neither loop breaks, so with duplicate thumbprints the last match wins; with no
            // match the current selection is left as it is.
            for (int i = 0; i < certificateList.Count; i++)
            {
                if (string.Equals(certificateList[i].Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    certificates.SelectedIndex = i;
                }
            }
            for (int i = 0; i < wizCertList.Count; i++)
            {
                if (string.Equals(wizCertList[i].Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    wizCerts.SelectedIndex = i;
                    // The wizard's name fields are refilled only when the wizard list actually
                    // holds the certificate.
                    FillNames();
                }
            }
        }
        finally
        {
            selecting = false;
        }
    }

    // The thumbprint selected in the certificate list, or null.
    //
    // Unlike SelectedThumbprint(), this never opens a dialog when nothing is selected.
    private string SelectedThumbprintQuiet()
    {
        // Returns null both for no selection (-1) and for an index the backing list does not hold.
        if (certificates.SelectedIndex < 0 || certificates.SelectedIndex >= certificateList.Count) { return null; }
        return certificateList[certificates.SelectedIndex].Thumbprint;
    }

    private string SelectedThumbprint()
    {
        string selected = SelectedThumbprintQuiet();
        if (selected == null)
        {
            Tell("Pick a certificate first\n\nChoose it in the Certificate list on this page.");
        }
        return selected;
    }

    private void RefreshProfiles()
    {
        profiles.Rows.Clear();
        try
        {
            // Each row is a string array added straight to the grid, so its order must match the
            // grid's columns.
            foreach (string[] row in new GatewayOperations(null, packageDirectory).Profiles())
            {
                profiles.Rows.Add(row);
            }
        }
        catch (Exception e)
        {
            // On failure the grid keeps any rows added before the exception, and the error goes to
            // the details box and the log.
            Write("Could not read the connection files: " + e.Message);
        }
        // The row count is clamped to 3..12. With 0 rows the grid still reserves three empty rows;
        // with 20 rows it shows twelve and the next line turns on the vertical scroll bar.
        profiles.Height = profiles.ColumnHeadersHeight +
                          Math.Max(3, Math.Min(12, profiles.RowCount)) * profiles.RowTemplate.Height + 2;
        profiles.ScrollBars = profiles.RowCount > 12 ? ScrollBars.Vertical : ScrollBars.None;

        // The computer-files step's drop-down - the targets of the installed policy.
        // Keeping the previous selection holds across a refresh; the first target is
        // chosen otherwise.
        object kept = cfComputer.SelectedItem;
        // kept was taken before this clear; Items.Contains compares with Equals, so a target
        // string still matches after the list is rebuilt.
        cfComputer.Items.Clear();
        try
        {
            if (GatewayOperations.PolicyExists)
            {
                foreach (string target in Sys.List(GatewayOperations.ReadPolicy(), "targets"))
                {
                    cfComputer.Items.Add(target);
                }
            }
        }
        catch { }
        // A failed policy read is swallowed above and leaves the drop-down empty. If the previous
        // choice is gone, the first target is selected; an empty list leaves nothing selected.
        if (kept != null && cfComputer.Items.Contains(kept))
        {
            cfComputer.SelectedItem = kept;
        }
        else if (cfComputer.Items.Count > 0)
        {
            cfComputer.SelectedIndex = 0;
        }
    }

    private void RefreshBackups()
    {
        backups.Items.Clear();
        try
        {
            // Entries keep the order GatewayOperations.Backups returns, and the first one is
            // preselected below.
            foreach (string folder in GatewayOperations.Backups())
            {
                // Labelled by the backup folder's name.
                backups.Items.Add(Path.GetFileName(folder));
            }
        }
        catch (Exception e)
        {
            Write("Could not list the backups: " + e.Message);
        }
        if (backups.Items.Count > 0)
        {
            backups.SelectedIndex = 0;
        }
    }

    // Resilient: every read is wrapped so a single failure cannot blank the whole
    // screen - it leaves that field out and the rest still fills.
    private static GatewayState GatherState()
    {
        // Any field whose read throws keeps the default it has in GatewayState.
        GatewayState s = new GatewayState();

        try { s.Addresses = GatewayOperations.LocalAddresses(); } catch { }

        try
        {
            // ServiceInstalled is set only after Status is read. A missing service makes Status
            // throw InvalidOperationException, which leaves both service flags false.
            using (ServiceController gateway = new ServiceController("TSGateway"))
            {
                s.ServiceRunning = gateway.Status == ServiceControllerStatus.Running;
                s.ServiceInstalled = true;
            }
        }
        catch (InvalidOperationException) { /* the role is not installed */ }

        try { s.TaskScheduled = GatewayOperations.TaskExists(); } catch { }
        try { s.GartavoPresent = GatewayOperations.GartavoGatewayPresent(); } catch { }

        try
        {
            s.Installed = GatewayOperations.PolicyExists;
            if (s.Installed)
            {
                var policy = GatewayOperations.ReadPolicy();
                s.Gateway = Sys.Str(policy, "gateway");
                s.Targets = Sys.List(policy, "targets");
                // Counts only the profiles whose enabled value is true; one without the key counts
                // as disabled. If a value is not a dictionary, Cast throws, and the outer catch
                // records the message in Error.
                s.Files = Enumerable.Cast<Dictionary<string, object>>(Sys.Obj(policy, "permanentProfiles").Values)
                    .Count(p => Sys.Bool(p, "enabled", false));

                // A failed gateway read here leaves Active false and no thumbprint, without
                // setting Error, so the pill shows "Not active yet" rather than "Needs attention".
                try
                {
                    ManagementObject gw = Sys.Gateway();
                    s.Active = Sys.Prop(gw, "AuthenticationPluginName") == Sys.AuthProg;
                    s.CertThumbprint = Sys.CertHashText(gw);
                }
                catch { }

                // The certificate is looked up only when a thumbprint was read. If the lookup
                // fails, the name and expiry are left unset.
                if (s.CertThumbprint.Length > 0)
                {
                    try
                    {
                        X509Certificate2 cert = Sys.MachineCertificate(s.CertThumbprint);
                        s.CertName = cert.GetNameInfo(X509NameType.SimpleName, false);
                        s.CertExpires = cert.NotAfter;
                    }
                    catch { }
                }
            }
        }
        catch (Exception e)
        {
            // Fields filled before the failure stay set, and ApplyState shows the error first.
            s.Error = e.Message;
        }
        return s;
    }

    // Paints the status pill and the wizard's name and computers from the snapshot.
    private void ApplyState()
    {
        // The shared field is read once, so every check below sees the same snapshot even if state
        // is replaced while this runs.
        GatewayState s = state;
        if (s == null) { return; }

        // The first matching branch wins. For example, an installed, active gateway whose service
        // is stopped and whose certificate has expired shows "RD Gateway stopped".
        if (s.Error.Length > 0)
        {
            statusPill.Set("Needs attention", Ui.Red, Ui.RedSoft);
        }
        else if (!s.Installed)
        {
            statusPill.Set("Not set up yet", Ui.Amber, Ui.AmberSoft);
        }
        else if (!s.Active)
        {
            statusPill.Set("Not active yet", Ui.Amber, Ui.AmberSoft);
        }
        else if (!s.ServiceRunning)
        {
            statusPill.Set("RD Gateway stopped", Ui.Red, Ui.RedSoft);
        }
        else if (s.CertExpired)
        {
            statusPill.Set("Certificate expired", Ui.Red, Ui.RedSoft);
        }
        else if (s.CertExpiresSoon)
        {
            statusPill.Set("Certificate expires soon", Ui.Amber, Ui.AmberSoft);
        }
        else
        {
            statusPill.Set("Ready", Ui.Green, Ui.GreenSoft);
        }

        // Cleared when nothing is installed, so KeepInstalledName sees an empty name.
        installedGateway = s.Installed ? s.Gateway : "";
        KeepInstalledName();
        if (s.Installed)
        {
            // The wizard's name is overwritten only while the user has not edited it.
            if (!nameEdited && installedGateway.Length > 0 && wizName.Text != installedGateway)
            {
                wizName.Text = installedGateway;
            }
            // Filled only when the list is empty, so computers the user added in the wizard
            // survive later refreshes.
            if (wizComputers.Items.Count == 0)
            {
                foreach (string target in s.Targets)
                {
                    wizComputers.Items.Add(target);
                }
            }
        }
    }

    private void SetActivity(string text, Color color)
    {
        activity.Text = text;
        activity.ForeColor = color;
    }

    // ----------------------------------------------------------------------
    // Text helpers.

    private static string Count(int n, string noun)
    {
        // Plural by a trailing "s": Count(1, "file") gives "1 file", and Count(0, "file") gives "0
        // files".
        return n + " " + noun + (n == 1 ? "" : "s");
    }

    private static string Names(List<string> list)
    {
        return list.Count != 0 ? string.Join(", ", list) : "no computers yet";
    }

    // The first line of a message, at most 200 characters.
    private static string FirstLine(string text)
    {
        // Example: "  Access denied\r\nat line..." trims, cuts at the newline and trims off the
        // \r, giving "Access denied". A 250-character line becomes its first 200 characters plus
        // an ellipsis.
        if (string.IsNullOrWhiteSpace(text)) { return ""; }
        string line = text.Trim();
        int end = line.IndexOf('\n');
        line = end > 0 ? line.Substring(0, end).Trim() : line;
        return line.Length <= 200 ? line : line.Substring(0, 200) + "…";
    }

    // A message is its heading, a blank line, then its body.
    private static void Split(string text, out string heading, out string body)
    {
        string all = (text ?? "").Trim();
        // The text is already trimmed, so the gap can never start at 0. Example: "Pick a
        // certificate first\n\nChoose it..." gives the heading "Pick a certificate first". Text
        // without "\n\n", including "\r\n\r\n", becomes the heading alone.
        int gap = all.IndexOf("\n\n", StringComparison.Ordinal);
        if (gap > 0)
        {
            heading = all.Substring(0, gap).Trim();
            body = all.Substring(gap + 2).Trim();
            return;
        }
        heading = all;
        body = "";
    }

    // ----------------------------------------------------------------------
    // Dialogs.

    private bool Confirm(string text, string okText)
    {
        return Confirm(text, okText, false);
    }

    private bool Confirm(string text, string okText, bool danger)
    {
        string heading, body;
        Split(text, out heading, out body);
        // Returns whatever UiDialog.Show reports for the OK button; danger only changes the
        // dialog's tone.
        return UiDialog.Show(this, heading, body, danger ? UiDialog.Tone.Danger : UiDialog.Tone.Question, okText, "Cancel");
    }

    private void Tell(string text)
    {
        string heading, body;
        Split(text, out heading, out body);
        UiDialog.Show(this, heading, body, UiDialog.Tone.Info, "OK", null);
    }

    private void ShowError(string heading, string message)
    {
        // The heading is used as given and not passed through Split; only the message is
        // shortened.
        UiDialog.Show(this, heading, Shorten(message), UiDialog.Tone.Error, "Close", null);
    }

    // Keeps the tail of a long output: the last 12 lines of more than 14, and no more
    // than 1200 characters. The whole output stays under Show details.
    private static string Shorten(string message)
    {
        // Carriage returns are dropped before splitting. Example: a 20-line output becomes an
        // ellipsis line plus the last 12 lines; 14 lines or fewer are kept whole.
        List<string> lines = (message ?? "").Replace("\r", "").Trim().Split('\n').ToList();
        bool cut = lines.Count > 14;
        string text = cut ? "…\n" + string.Join("\n", lines.Skip(lines.Count - 12)) : string.Join("\n", lines);
        // The character cap keeps the last 1200 characters, so a few very long lines are cut even
        // when there are few of them.
        if (text.Length > 1200)
        {
            text = "…" + text.Substring(text.Length - 1200);
            cut = true;
        }
        return cut ? text + "\n\nThe full output is under Show details." : text;
    }

    // Appends a line to the details box and, outside preview mode, to the log file.
    private void Write(string text)
    {
        // Checked before InvokeRequired, so a call made after the form is disposed is dropped
        // instead of posted.
        if (IsDisposed) { return; }
        if (InvokeRequired) { BeginInvoke(new Action<string>(Write), text); return; }
        // Past a million characters the whole box is cleared, not trimmed; the log file still gets
        // every line.
        if (output.TextLength > 1000000)
        {
            output.Clear();
        }
        output.AppendText(text + Environment.NewLine);
        if (preview) { return; }
        try
        {
            // Log write failures are swallowed, so logging never interrupts the operation that is
            // reporting.
            Directory.CreateDirectory(Sys.StateRoot);
            File.AppendAllText(Path.Combine(Sys.StateRoot, "manager.log"),
                DateTime.Now.ToString("s") + "  " + text + Environment.NewLine);
        }
        catch { }
    }

    // Shows or hides the details panel, keeping the focused control in view when the
    // panel takes room from the page.
    private void ShowDetails(bool show)
    {
        // The scroll position and viewport height are recorded before the panel changes, so lost
        // is the height the page gains or gives up.
        int before = scrollY;
        int height = viewport.ClientSize.Height;
        if (show)
        {
            detailsPanel.Height = Math.Max(Ui.S(150), Math.Min(Ui.S(240), ClientSize.Height / 3));
        }
        detailsPanel.Visible = show;
        detailsLink.Text = show ? "Hide details" : "Show details";

        int lost = height - viewport.ClientSize.Height;
        if (lost == 0) { return; }
        // Scrolling by lost keeps the view's bottom in place. If a focused control on the page
        // would scroll out above, the target is clamped to 16 scaled pixels above its top, but
        // never above the old position.
        int target = before + lost;
        Control focused = ActiveControl;
        if (lost > 0 && focused != null && pages.Contains(focused))
        {
            Rectangle bounds = pages.RectangleToClient(focused.RectangleToScreen(focused.ClientRectangle));
            target = Math.Max(before, Math.Min(target, bounds.Top - Ui.S(16)));
        }
        ScrollTo(target, false);
    }

    private void Run(string name, Action<GatewayOperations> work)
    {
        // Run is a plain pass-through to RunAsync.
        RunAsync(name, work);
    }

    private void Copy(string text, string what)
    {
        try
        {
            // Clipboard errors are ignored; the confirmation appears only when SetText succeeds.
            Clipboard.SetText(text);
            SetActivity(what + " copied to the clipboard.", Ui.Muted);
        }
        catch (Exception) { }
    }

    private void SaveActivity()
    {
        using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Text file|*.txt", FileName = "OTCred-RDGateway-details.txt" })
        {
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                File.WriteAllText(dialog.FileName, output.Text);
            }
        }
    }

    private void Open(string target)
    {
        try
        {
            // UseShellExecute lets the shell open folders and links with their default handler
            // rather than starting them as programs.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            ShowError("Cannot open " + target, e.Message);
        }
    }

    private void OpenFolder(string folder)
    {
        if (Directory.Exists(folder))
        {
            Open(folder);
            return;
        }
        // A folder that does not exist is never opened; the user gets an explanation instead.
        Tell("The folder does not exist yet\n\n" + folder + "\n\nIt is created the first time OT Cred saves something there.");
    }

    // Asks for one line of text; null when cancelled. The box is cleared afterwards so
    // a password does not linger in the control.
    private string Ask(string title, string label, string initial, bool password)
    {
        TextBox box;
        // The text box comes back through the out parameter and is read before the dialog is
        // disposed.
        using (Form dialog = BuildAsk(title, label, initial, password, out box))
        {
            string answer = dialog.ShowDialog(this) == DialogResult.OK ? box.Text : null;
            // Cleared even when the dialog was cancelled, so the typed text does not stay in the
            // control.
            box.Clear();
            return answer;
        }
    }

    private Form BuildAsk(string title, string label, string initial, bool password, out TextBox answer)
    {
        Form f = new Form
        {
            Text = "OT Cred",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ShowIcon = false,
            ShowInTaskbar = false,
            MinimizeBox = false,
            MaximizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.None,
            Font = Ui.Body,
            BackColor = Ui.Card,
        };
        int width = Ui.S(500);
        int margin = Ui.S(28);
        // Every element lines up in the same inner column between equal margins; sizes go through
        // Ui.S so they scale.
        int inner = width - 2 * margin;

        // The coloured strip is docked to the top; the footer is docked to the bottom further
        // down.
        f.Controls.Add(new Panel { Dock = DockStyle.Top, Height = Ui.S(4), BackColor = Ui.Blue });

        Label heading = new Label
        {
            Text = title,
            UseMnemonic = false,
            AutoSize = true,
            MaximumSize = new Size(inner, 0),
            Font = Ui.Semi(13f),
            ForeColor = Ui.Ink,
            Location = new Point(margin, Ui.S(26)),
        };
        f.Controls.Add(heading);

        Label prompt = new Label
        {
            Text = label,
            UseMnemonic = false,
            AutoSize = true,
            MaximumSize = new Size(inner, 0),
            Font = Ui.Body,
            ForeColor = Ui.Muted,
            Location = new Point(margin, heading.Top + heading.GetPreferredSize(new Size(inner, 0)).Height + Ui.S(10)),
        };
        f.Controls.Add(prompt);

        // UseMnemonic is false on both labels so an ampersand in the title or prompt shows as
        // written.
        UiTextBox box = new UiTextBox
        {
            UseSystemPasswordChar = password,
            Text = initial,
            Width = inner,
            Font = Ui.Body,
            BackColor = Ui.Card,
            ForeColor = Ui.Ink,
            BorderStyle = BorderStyle.FixedSingle,
            AccessibleName = title,
            Location = new Point(margin, prompt.Top + prompt.GetPreferredSize(new Size(inner, 0)).Height + Ui.S(12)),
        };
        f.Controls.Add(box);
        // The title bar is styled once the window handle exists.
        f.HandleCreated += (s, e) => Ui.TitleBar(f);

        Panel footer = new Panel { Dock = DockStyle.Bottom, Height = Ui.S(70), BackColor = Ui.Page };
        footer.Paint += (s, e) =>
        {
            using (Pen rule = new Pen(Ui.Line))
            {
                e.Graphics.DrawLine(rule, 0, 0, footer.Width, 0);
            }
        };
        UiButton ok = new UiButton("OK", UiKind.Primary) { DialogResult = DialogResult.OK, Margin = Padding.Empty };
        UiButton cancel = new UiButton("Cancel", UiKind.Secondary) { DialogResult = DialogResult.Cancel, Margin = Padding.Empty };
        // The buttons are centred vertically in the footer and right-aligned, with Cancel at the
        // far right and OK 8 scaled pixels to its left.
        int top = (footer.Height - ok.Height) / 2;
        cancel.Location = new Point(width - margin - cancel.Width, top);
        ok.Location = new Point(cancel.Left - Ui.S(8) - ok.Width, top);
        footer.Controls.Add(ok);
        footer.Controls.Add(cancel);
        f.Controls.Add(footer);

        // Only the height follows the content: the text box's bottom, a 26-unit gap, then the
        // footer.
        f.ClientSize = new Size(width, box.Bottom + Ui.S(26) + footer.Height);
        // Enter confirms and Escape cancels. The buttons' DialogResult values close the modal
        // dialog with that result.
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        f.Shown += (s, e) =>
        {
            // Everything is selected on show, so typing replaces the initial text.
            box.Focus();
            box.SelectAll();
        };
        answer = box;
        return f;
    }
}
