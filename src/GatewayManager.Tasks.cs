/*
 * Runs the gateway's long tasks on pool threads while the window stays usable, and keeps the
 * shared flags `busy` and `checking`, the last `state` and the update offer fields consistent
 * around each await. Setup checks the wizard's inputs and builds settings from any existing
 * policy. It then works out the needed roles in the background under a seconds counter, asks for
 * confirmation and passes a closure to `Run`. `RunAsync` wraps any operation with disabled buttons
 * and a fresh state read afterwards. The state reads are serialised by `checking`, which
 * `CheckAgain` waits on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed partial class GatewayManager : Form, IMessageFilter
{
    /// <summary>
    /// Being async void, nothing can catch for it, so any failure of the setup is turned into an
    /// error message here.
    /// </summary>
    async void WizardFinish()
    {
        try { await SetUpGatewayAsync(); }
        catch (Exception ex) { ShowError("Set up the gateway failed", ex.Message); }
    }

    /// <summary>Sets up the gateway with the settings chosen in the wizard, after finding out which Windows roles it needs.</summary>
    async Task SetUpGatewayAsync()
    {
        if (busy) return;
        // The index must fall inside `wizCertList`, because the thumbprint and the certificate are
        // both read from it by this index below.
        if (wizCerts.SelectedIndex < 0 || wizCerts.SelectedIndex >= wizCertList.Count)
        {
            Tell("Pick your certificate first\n\nIn step 1, pick your certificate, or click Add certificate file… to add it.");
            ShowPage("Start");
            return;
        }
        string name = wizName.Text.Trim();
        if (name == "" || name.Contains("*"))
        {
            Tell("Enter the gateway address\n\nIn step 2, enter the address people connect to, for example rdg01.example.com. Replace any * with the real name.");
            return;
        }
        List<string> computers = wizComputers.Items.Cast<object>().Select(Convert.ToString).ToList();
        if (computers.Count == 0)
        {
            Tell("Add a computer\n\nIn step 3, add at least one computer people may connect to.");
            return;
        }

        bool rename;
        GatewaySettings s;
        try
        {
            // With an existing policy its settings are kept and only the name, computers and
            // certificate are replaced. `rename` is true only if the stored name differs, ignoring
            // case: "RDG01.example.com" against "rdg01.example.com" gives false.
            if (GatewayOperations.PolicyExists)
            {
                s = GatewaySettings.FromPolicy(GatewayOperations.ReadPolicy());
                rename = !string.Equals(s.GatewayFqdn, name, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                rename = false;
                s = new GatewaySettings { RestrictClientIP = false, AuthorizedUser = Sys.CurrentUser() };
            }
            s.GatewayFqdn = name;
            s.Backends = computers;
            // The first computer in the list becomes the single `Backend`, next to the full
            // `Backends` list.
            s.Backend = computers[0];
            s.CertificateThumbprint = wizCertList[wizCerts.SelectedIndex].Thumbprint;
            s.Normalize();
        }
        catch (Exception ex)
        {
            ShowError("Check the settings", ex.Message);
            return;
        }
        X509Certificate2 certificate = wizCertList[wizCerts.SelectedIndex];

        List<GatewayOperations.RoleFeature> needed = null;
        bool restart = false;
        Exception analysisError = null;
        // The role check sets `busy` and the buttons here itself, in the same way `RunAsync` does
        // for an operation.
        busy = true;
        foreach (Button b in actions) if (!b.IsDisposed) b.Enabled = false;
        progressHost.Visible = true;
        Write("[" + DateTime.Now.ToString("T") + "] Checking which Windows roles and features this server needs. Nothing is installed yet.");
        try
        {
            // `restart` is filled through the captured local on the pool thread and is only read
            // after the task has been awaited.
            Task<List<GatewayOperations.RoleFeature>> check = Task.Run(() => GatewayOperations.RoleFeaturesToInstall(out restart));
            await Counting(check, "Checking which Windows roles and features are needed…");
            // `Counting` never throws for a failed check. This await rethrows the check's
            // exception into the catch.
            needed = await check;
        }
        catch (Exception ex) { analysisError = ex; }
        // `busy` is cleared before the confirmation, so the later `Run` is not turned away by its
        // own guard.
        busy = false;
        progressHost.Visible = false;
        foreach (Button b in actions) if (!b.IsDisposed) b.Enabled = true;
        // The window may have closed during the check, so nothing else is touched then.
        if (IsDisposed) return;
        SetActivity("Ready", Ui.Muted);
        if (analysisError != null)
        {
            Write("ERROR: " + analysisError.Message);
            ShowError("Cannot check the Windows roles and features", analysisError.Message);
            return;
        }
        string roles = needed.Count == 0
            ? "Remote Desktop Gateway is already installed, so no Windows roles or features are added."
            : "Windows roles and features to install (" + needed.Count + "): " + string.Join(", ", needed.Select(f => f.Name)) + ".";
        Write(roles);

        // Declining here leaves the server unchanged, since only the check has run so far.
        if (!Confirm(SetupText(name, computers, needed, restart, certificate.GetNameInfo(X509NameType.SimpleName, false), rename) + Recovery, "Set up the gateway")) return;
        // On the worker thread the name change comes first, only when needed, followed by
        // installation and then activation with the same settings.
        Action<GatewayOperations> work = ops =>
        {
            if (rename) ops.ChangeGatewayName(name);
            ops.Install(s, true);
            ops.Activate(s);
            Write("Ready. Next: on each office computer, open OT Cred Device Manager › Remote access and turn on sign-in through the RD Gateway. Then create connection files.");
        };
        Run("Set up the gateway", work);
    }

    /// <summary>
    /// Runs one operation off the window's thread, with the buttons disabled and the progress
    /// shown; the details get its lines, and the lists, the state and the page are read again
    /// afterwards.
    /// </summary>
    async void RunAsync(string name, Action<GatewayOperations> work)
    {
        // A second request while one operation runs is dropped, not queued.
        if (busy) return;
        busy = true;
        foreach (Button b in actions) if (!b.IsDisposed) b.Enabled = false;
        progressHost.Visible = true;
        SetActivity(name + "…", Ui.Ink);
        Write("[" + DateTime.Now.ToString("T") + "] " + name);
        Exception error = null;
        // Each run gets a new `GatewayOperations` that reports through `Write` and uses
        // `packageDirectory`.
        try { await Task.Run(() => work(new GatewayOperations(Write, packageDirectory))); }
        catch (Exception ex) { error = ex; }
        busy = false;
        progressHost.Visible = false;
        foreach (Button b in actions) if (!b.IsDisposed) b.Enabled = true;
        if (IsDisposed) return;
        if (error == null)
        {
            Write("Done.");
            SetActivity("✓  " + name + ": done.", Ui.Green);
        }
        else
        {
            Write("ERROR: " + error.Message);
            // The activity line keeps only the first line of the message, while the dialog shows
            // all of it.
            SetActivity(name + " failed: " + FirstLine(error.Message), Ui.Red);
            ShowError(name + " failed", error.Message);
        }
        // These reloads run after both success and failure, so the lists and the page match
        // whatever the operation left behind.
        RefreshCertificates();
        RefreshProfiles();
        RefreshBackups();
        await RefreshState(false);
        if (!IsDisposed) ShowPage(currentPage, true);
    }

    /// <summary>Shows the text with the seconds gone by on the activity line until the task ends.</summary>
    async Task Counting(Task task, string text)
    {
        DateTime start = DateTime.UtcNow;
        // Each pass waits at most one second, so the count moves on about once a second. A check
        // done at 3.4 s last showed "3 s" or less.
        while (!task.IsCompleted && !IsDisposed)
        {
            SetActivity(text + "  " + (int)(DateTime.UtcNow - start).TotalSeconds + " s", Ui.Ink);
            await Task.WhenAny(task, Task.Delay(1000));
        }
    }

    /// <summary>Quietly looks for a newer build in the background and records the offer.</summary>
    async Task CheckOfferQuietly()
    {
        UpdateOffer o = null;
        string error = "";
        // A failed fetch leaves the offer null, keeps the first line of the error, and still
        // counts as checked.
        try { o = await Task.Run(() => GatewayUpdate.FetchOffer()); }
        catch (Exception ex) { error = FirstLine(ex.Message); }
        if (IsDisposed) return;
        offer = o;
        offerError = error;
        offerChecked = true;
        // Only the Maintenance page is redrawn, and never while an operation runs.
        if (!busy && currentPage == "Maintenance") ShowPage(currentPage, true);
    }

    /// <summary>Reads the gateway's state, then looks for a newer build.</summary>
    async void RefreshAtStart()
    {
        // The state is read first, so the offer check starts only after the first state is known.
        await RefreshState(true);
        await CheckOfferQuietly();
    }

    /// <summary>Another program, or this tool, changes the picture, so re-check while the window is in use.</summary>
    async void Refresher()
    {
        // Background re-checks happen only on the Start page, with the window focused and idle.
        if (busy || !ContainsFocus || currentPage != "Start") return;
        await RefreshState(false);
    }

    /// <summary>Reads the gateway's state in the background and shows it; returns whether it changed.</summary>
    async Task<bool> RefreshState(bool announce)
    {
        // A call made while another read is under way returns false at once without reading.
        // Callers that need a real read must wait for `checking` to clear.
        if (checking || IsDisposed) return false;
        checking = true;
        try
        {
            if (announce && !busy) SetActivity("Checking this gateway…", Ui.Muted);
            GatewayState before = state;
            GatewayState after = await Task.Run(() => GatherState());
            if (IsDisposed) return false;
            // The first read always counts as a change, and after that two states are equal when
            // their signatures match.
            bool changed = before == null || before.Signature() != after.Signature();
            state = after;
            ApplyState();
            if (announce && !busy) SetActivity("Ready", Ui.Muted);
            if (!busy && changed)
                if (currentPage == "Start" || currentPage == "Maintenance") ShowPage(currentPage, true);
            return changed;
        }
        finally
        {
            // Clearing here also covers a failing `GatherState`, which would otherwise block every
            // later read.
            checking = false;
        }
    }

    /// <summary>Checks the gateway again on request and reports the result.</summary>
    async Task CheckAgain(Button button)
    {
        if (busy || button == null) return;
        button.Enabled = false;
        button.Text = "Checking…";
        SetActivity("Checking this gateway…", Ui.Ink);
        DateTime start = DateTime.UtcNow;
        bool changed = false;
        try
        {
            while (checking && !IsDisposed) await Task.Delay(100);
            changed = await RefreshState(false);
            // Leave the result where it is long enough to be read, because a local check answers too quickly for it to register as having happened.
            int shortfall = 500 - (int)(DateTime.UtcNow - start).TotalMilliseconds;
            if (shortfall > 0) await Task.Delay(shortfall);
        }
        finally
        {
            if (!button.IsDisposed)
            {
                button.Text = "Check again";
                // The button stays disabled if an operation started while the check ran.
                button.Enabled = !busy;
            }
        }
        if (IsDisposed || busy) return;
        // `statusPill` has already been updated by `ApplyState`, so the message shows the new
        // status.
        SetActivity("✓  Checked at " + DateTime.Now.ToString("t") + (changed ? ". Updated: " : ". No change: ") + statusPill.Text + ".",
                    state != null && state.Ready ? Ui.Green : Ui.Ink);
    }
}
