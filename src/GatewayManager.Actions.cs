/*
 * Carries out the manager window's actions: each one reads its input from the form's controls or
 * from file and text dialogs, asks for confirmation when the live gateway would change, and hands
 * the work to Run as a callback that receives the operations object. Settings pass from the
 * controls through Collect into either Settings, which is strict, reports problems and returns
 * null, or SettingsLoose, which ignores normalization errors; LoadSettings writes stored settings
 * back into the controls. Update checks leave their result in the offer, offerError and
 * offerChecked fields, which UpdateText reads afterwards. ListCertificates rebuilds
 * certificateList and wizCertList, and RefreshCertificates then restores a selection in them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed partial class GatewayManager : Form, IMessageFilter {
    /// <summary>
    /// Builds the confirmation text for setup. When there are more features than SetupListAll, only
    /// those marked Main are listed. For example, 20 features with 5 marked Main list those 5, then
    /// "…and 15 more: their parts and management tools". With none marked Main, the first 8 are
    /// listed, then "…and 12 more."
    /// </summary>
    static string SetupText(string name, List<string> computers, List<GatewayOperations.RoleFeature> features, bool restart, string certName, bool rename) {
        string text = "Set up the RD Gateway now?\n\nPeople will connect to " + name + " and can reach " + string.Join(", ", computers) + ".\n\n";
        if (features.Count > 0) {
            var mainFeatures = features.Count <= SetupListAll ? features : features.Where(f => f.Main).ToList();
            // Computed before the fallback below, so when no feature is marked Main this stays
            // false and the header ends with a plain colon instead of "The main ones".
            bool abridged = mainFeatures.Count > 0 && mainFeatures.Count < features.Count;
            if (mainFeatures.Count == 0) {
                mainFeatures = features.Take(8).ToList();     // without category data: at most a few
            }
            text += "Windows roles and features to install (" + features.Count + ", from Windows Server itself; nothing is downloaded)"
                + (abridged ? ". The main ones:\n" : ":\n");
            foreach (var feature in mainFeatures) {
                text += "  •  " + feature.Name + "\n";
            }
            // Counts whatever the list above left out, whichever of the three branches chose it.
            if (mainFeatures.Count < features.Count) {
                text += "…and " + (features.Count - mainFeatures.Count) + " more"
                    + (abridged ? ": their parts and management tools" : "") + ". The full list is under Show details.\n";
            }
            // The restart flag only adds a note; this method restarts nothing.
            text += (restart
                ? "\nWindows may ask for a restart afterwards. It does not restart by itself: restart it, then click Set up the gateway again.\n\n" : "\n");
        } else {
            text += "Windows roles and features: Remote Desktop Gateway is already installed, so nothing is added.\n\n";
        }
        text += "What OT Cred changes:\n"
            + "  •  Backs up the current RD Gateway configuration (Maintenance › Roll back)\n"
            + "  •  Binds the certificate " + certName + " to RD Gateway (HTTPS, port 443)\n"
            + "  •  Installs the OT Cred plug-in in " + Sys.InstalledRoot + " and checks its signature\n"
            + "  •  Switches RD Gateway sign-in and access to OT Cred connection files\n"
            + "  •  Schedules the daily maintenance task at 03:30, which also installs signed updates\n\n"
            + "This takes about a minute" + (features.Count > 0 ? ", plus the role installation" : "") + ". The RD Gateway service restarts, so anyone connected through it is disconnected briefly. Windows is not restarted.";
        // Only for a rename is the warning added that existing connection files stop working.
        if (rename) {
            text += "\n\nThe gateway address changes, so existing connection files stop working. Create new ones afterwards.";
        }
        return text;
    }

    void CreateConnectionFile() {
        // An empty computer list means no computers have been set up yet, so there is nothing to
        // select.
        if (cfComputer.SelectedItem == null) {
            Tell("Set up the gateway first\n\nOn the Start page, add the computers people may connect to and click Set up the gateway.");
            return;
        }
        string computerFqdn = Convert.ToString(cfComputer.SelectedItem);
        string who = cfName.Text.Trim();
        if (who == "") {
            Tell("Enter who the file is for\n\nFor example \"Ravi - laptop\". The name appears in the list of connection files, so you can stop the file later.");
            cfName.Focus();
            return;
        }
        // Suggested file name: the person's name plus the first DNS label of the computer, keeping
        // only word characters, hyphens and spaces. For example "Ann / home" and "pc01.corp.local"
        // give "Ann  home - pc01". Trim only removes spaces at the ends, so the inner double space
        // stays.
        string fileName = Regex.Replace(who + " - " + computerFqdn.Split('.')[0], @"[^\w\- ]", "").Trim();
        string path;
        using (var dialog = new SaveFileDialog {
            Title = "Save the connection file",
            Filter = "Remote Desktop connection|*.rdp",
            FileName = fileName + ".rdp",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) {
                return;
            }
            path = dialog.FileName;
        }
        // A path that already exists is refused, so this action never replaces an existing file,
        // even after the save dialog has allowed an overwrite.
        if (File.Exists(path)) {
            Tell("A file with that name already exists\n\nChoose another name.");
            return;
        }
        // Loose settings are used, so a field that fails normalization does not block the file.
        // Backend is set to the chosen computer, and the checkbox is read here so the callback
        // does not read controls itself.
        GatewaySettings settings = SettingsLoose();
        settings.Backend = computerFqdn;
        bool sign = signRdp.Checked;
        Run("Create connection file", o => {
            o.GenerateRdp(settings, path, true, sign, who);
            Write("Send \"" + Path.GetFileName(path) + "\" to " + who + " privately. They double-click it, choose OT Cred and scan the QR with OT Auth. The first time, Windows asks for their password once.");
        });
    }

    void StopSelectedFiles() {
        // Column 3 holds the file id and columns 0 and 1 the label text. Rows with an empty id are
        // left out of the ids but still shown in the question.
        var rows = profiles.SelectedRows.Cast<DataGridViewRow>().ToList();
        List<string> ids = rows.Select(r => Convert.ToString(r.Cells[3].Value)).Where(v => !string.IsNullOrEmpty(v)).ToList();
        if (ids.Count == 0) {
            Tell("Select files first\n\nClick a file in the list. Ctrl+click or Shift+click selects several.");
            return;
        }
        List<string> labels = rows.Select(r => Convert.ToString(r.Cells[0].Value) + " › " + Convert.ToString(r.Cells[1].Value)).ToList();
        // At most 15 labels are shown. For example, 20 selected rows show 15 labels and then "…and
        // 5 more".
        string list = string.Join("\n", labels.Take(15))
            + (labels.Count > 15 ? "\n…and " + (labels.Count - 15) + " more" : "");
        string question = "Stop " + (ids.Count == 1 ? "this connection file" : "these " + ids.Count + " connection files") + "?\n\n" + list
            + "\n\nThey stop working at once and cannot be turned on again. Create a new file if someone still needs access.";
        // The wording and button text change between one file and several, based on the number of
        // ids.
        if (Confirm(question, ids.Count == 1 ? "Stop file" : "Stop files", true)) {
            Run("Stop " + Count(ids.Count, "connection file"), o => o.Revoke(ids));
        }
    }

    void RefreshFiles() {
        // Reloads the list first, then redraws the current page so it shows the new rows.
        RefreshProfiles();
        ShowPage(currentPage, true);
    }

    void ApplyOptionsToFile() {
        using (var dialog = new OpenFileDialog {
            Title = "Choose a connection file",
            Filter = "Remote Desktop connection|*.rdp"
        }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) {
                return;
            }
            // Loose settings, so the device options apply even when another field would fail the
            // strict check.
            GatewaySettings settings = SettingsLoose();
            string path = dialog.FileName;
            Run("Apply device options to a file", o => o.UpdateRdpOptions(settings, path));
        }
    }

    void SignFile() {
        using (var dialog = new OpenFileDialog {
            Title = "Choose a connection file",
            Filter = "Remote Desktop connection|*.rdp"
        }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) {
                return;
            }
            string path = dialog.FileName;
            // No settings are passed here, only the chosen path.
            Run("Sign connection file", o => o.SignRdp(null, path));
        }
    }

    void SaveSettings() {
        // No certificate is required because only the local settings file is written. A null
        // result means Settings has already reported the error.
        GatewaySettings settings = Settings(false);
        if (settings == null) {
            return;
        }
        settings.Save();
        Write("Settings saved in " + GatewaySettings.SettingsPath + ". Nothing was changed on the gateway.");
        SetActivity("✓  Settings saved. Nothing was changed on the gateway.", Ui.Green);
    }

    void ApplyDeviceOptions() {
        // Settings are read before the question is shown, so the values applied are the ones on
        // screen when the button was clicked.
        GatewaySettings settings = SettingsLoose();
        if (Confirm("Save these device options in the gateway?\n\nNew connections use them. Users, keys and connection files are unchanged.", "Apply")) {
            Run("Apply device options", o => o.ApplyRedirections(settings));
        }
    }

    void InstallActivate() {
        // A certificate is required here, since installing binds it. When the settings fail the
        // check, no confirmation is shown.
        GatewaySettings settings = Settings(true);
        if (settings == null
            || !Confirm("Install or repair the OT Cred plug-in and activate it?\n\nOT Cred binds the certificate, registers the plug-in, switches RD Gateway to it and restarts the RD Gateway service. A matching policy and its keys are kept; different settings are refused." + Recovery, "Install and activate")) {
            return;
        }
        // Install runs before Activate in the same callback, so activation happens only once the
        // plug-in is in place.
        Run("Install and activate", o => { o.Install(settings, true); o.Activate(settings); });
    }

    void ActivateOnly() {
        // No certificate is required here, unlike install.
        GatewaySettings settings = Settings(false);
        if (settings != null && Confirm("Activate the installed plug-in?\n\nRD Gateway switches to OT Cred and its service restarts, so open connections drop briefly." + Recovery, "Activate")) {
            Run("Activate", o => o.Activate(settings));
        }
    }

    void UpdatePluginOnly() {
        if (Confirm("Install the plug-in from this package?\n\nThe RD Gateway service restarts, so open connections drop briefly. Settings, keys and connection files are kept." + Recovery, "Update plug-in")) {
            Run("Update plug-in", o => o.UpdatePayload(true));
        }
    }

    void ResetConfiguration() {
        GatewaySettings settings = Settings(true);
        // Deleting existing connection files is permanent, so the third Confirm argument is set
        // just as for the other actions that cannot be undone.
        if (settings == null || !Confirm("Reset the gateway with new signing keys?\n\nEvery existing connection file stops working, and open connections drop. You create new connection files afterwards." + Recovery, "Reset gateway", true)) {
            return;
        }
        Run("Reset configuration", o => o.Reset(settings));
    }

    void ChangeGatewayName() {
        // The prompt starts with the current gateway name. Cancel or a blank answer ends the
        // action, and the name is trimmed before it is confirmed and used.
        string name = Ask("Change the gateway name", "New gateway address (DNS name). Permanent connection files are cleared; the keys are kept.", fqdn.Text, false);
        if (string.IsNullOrWhiteSpace(name)) {
            return;
        }
        name = name.Trim();
        if (Confirm("Change the gateway name to " + name + "?\n\nAll permanent connection files stop working; create new ones afterwards. The signing keys are kept." + Recovery, "Change name", true)) {
            Run("Change gateway name", o => o.ChangeGatewayName(name));
        }
    }

    void ImportPfx() {
        using (var dialog = new OpenFileDialog {
            Title = "Choose the certificate file",
            Filter = "Certificate with private key|*.pfx;*.p12"
        }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) {
                return;
            }
            // A null answer cancels the import, while an empty password is passed on. The password
            // goes only into the callback.
            string password = Ask("Certificate password", "Password of this certificate file. It is never saved or logged.", "", true);
            if (password == null) {
                return;
            }
            string path = dialog.FileName;
            // The hash returned by the import selects the new certificate in the list.
            Run("Import PFX", o => { string hash = o.ImportPfx(path, password); SelectCertificate(hash); });
        }
    }

    void ImportPem() {
        string cert;
        using (var dialog = new OpenFileDialog {
            Filter = "PEM certificate or bundle|*.pem;*.crt;*.cer;*.txt",
            Title = "Choose the certificate PEM (full chain, or certificate and key together)"
        }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) {
                return;
            }
            cert = dialog.FileName;
        }
        string key = null;
        // The whole file is read as text and checked for the end of a PEM private-key header, so
        // bundles holding both the certificate and its key skip the second dialog. Otherwise a
        // separate key file is required.
        if (!File.ReadAllText(cert).Contains("PRIVATE KEY-----")) {
            Tell("Now choose the private key file\n\nThis file has the certificate but not its private key. Choose the matching private key PEM next.");
            using (var dialog = new OpenFileDialog {
                Filter = "Private key PEM|*.pem;*.key;*.txt",
                Title = "Choose the matching private key PEM",
                InitialDirectory = Path.GetDirectoryName(cert)
            }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) {
                    return;
                }
                key = dialog.FileName;
            }
        }
        // The chain is optional and stays null unless the user adds one. Cancelling any of the
        // file dialogs ends the whole import.
        string chain = null;
        if (UiDialog.Show(this, "Add a separate chain file?",
            "Choose Add chain file if your certificate provider gave you the intermediate certificates as a separate PEM file. Choose No chain file if the certificate file already contains them.",
            UiDialog.Tone.Question, "Add chain file", "No chain file")) {
            using (var dialog = new OpenFileDialog {
                Filter = "Chain PEM|*.pem;*.crt;*.cer;*.txt",
                Title = "Choose the chain PEM",
                InitialDirectory = Path.GetDirectoryName(cert)
            }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) {
                    return;
                }
                chain = dialog.FileName;
            }
        }
        Run("Import PEM", o => { string hash = o.ImportPem(cert, key, chain); SelectCertificate(hash); });
    }

    void ExportPublic() {
        // A null thumbprint means no certificate is selected, and the action stops.
        string thumb = SelectedThumbprint();
        if (thumb == null) {
            return;
        }
        using (var dialog = new SaveFileDialog {
            Title = "Save the public certificate",
            Filter = "Public certificate|*.cer",
            FileName = "gateway-public.cer"
        }) {
            if (dialog.ShowDialog(this) == DialogResult.OK) {
                string path = dialog.FileName;
                Run("Export public certificate", o => o.ExportPublic(thumb, path));
            }
        }
    }

    void BindRdpCertificate() {
        string thumb = SelectedThumbprint();
        if (thumb == null) {
            return;
        }
        // Binds to the local Remote Desktop listener, separate from the gateway's HTTPS binding.
        if (Confirm("Use the selected certificate for Remote Desktop on this server?\n\nOT Cred binds it to this server's Remote Desktop listener (port 3389). Use it when the gateway server is also one of the office computers.", "Use certificate")) {
            Run("Use certificate for Remote Desktop", o => o.BindListenerCertificate(thumb));
        }
    }

    void TrustLabCertificate() {
        using (var dialog = new OpenFileDialog {
            Title = "Choose the lab gateway's public certificate",
            Filter = "Public certificate|*.cer;*.crt"
        }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) {
                return;
            }
            // The expected thumbprint is typed by the user and passed along with the file.
            // Checking the file against it is left to TrustCertificateForUser.
            string thumb = Ask("Trust a lab certificate", "Expected thumbprint of this certificate. Check it on the lab gateway.", "", false);
            if (string.IsNullOrWhiteSpace(thumb)) {
                return;
            }
            string path = dialog.FileName;
            Run("Trust lab certificate", o => o.TrustCertificateForUser(path, thumb));
        }
    }

    static bool AutoUpdateOn() {
        // If reading the flag throws for any reason, automatic updates are reported as on.
        try { return GatewayUpdate.AutoUpdateEnabled; } catch { return true; }
    }

    void SetAutoUpdate(bool on) {
        Run(on ? "Turn automatic updates on" : "Turn automatic updates off", o => {
            GatewayUpdate.SetAutoUpdate(on);
            Write(on ? "Automatic updates are on." : "Automatic updates are off. Use Install update now to update.");
        });
    }

    string UpdateText() {
        // Three outcomes: no published offer, an offer that is not newer than the installed
        // version (an equal or older one both count as up to date), or a newer version to offer.
        string installed = GatewayUpdate.InstalledVersion.ToString(4);
        if (offer == null) {
            return "No OT Cred RD Gateway update is published. Installed: " + installed + ".";
        }
        if (offer.Version <= GatewayUpdate.InstalledVersion) {
            return "OT Cred RD Gateway " + installed + " is up to date.";
        }
        return "Version " + offer.VersionText + " is available (installed: " + installed + ").";
    }

    void CheckForUpdate() {
        Run("Check for update", o => {
            try {
                // On success any earlier error text is cleared.
                offer = GatewayUpdate.FetchOffer();
                offerError = "";
            } catch (Exception ex) {
                offer = null;
                offerError = FirstLine(ex.Message);
                throw;
            } finally {
                // Runs on both paths, so the page can tell a failed check from one that never ran.
                offerChecked = true;
            }
            Write(UpdateText());
        });
    }

    void InstallUpdate() {
        // Open connections are counted before the question, so the warning can name them. With
        // zero, the text only says RD Gateway restarts once.
        int active = GatewayUpdate.ActiveConnections();
        if (Confirm("Install the latest OT Cred RD Gateway version now?\n\nOT Cred downloads it, checks its Gartavo signature and SHA-256, and starts the setup. "
            + (active > 0 ? Count(active, "connection") + " through this gateway " + (active == 1 ? "is" : "are") + " open now and drop briefly when RD Gateway restarts. " : "RD Gateway restarts once. ")
            + "This window closes while the setup runs; open it again afterwards." + Recovery, "Install update")) {
            // Write is passed in for progress messages, and the method's final result is written
            // as well.
            Run("Install update", o => Write(GatewayUpdate.Install(false, false, Write)));
        }
    }

    void RollBack() {
        if (backups.SelectedItem == null) {
            Tell("No backup selected\n\nPick a backup in the list first. OT Cred makes one before every change.");
            return;
        }
        // The folder is the selected backup's name joined under the backup root.
        string dir = Path.Combine(Sys.BackupRoot, Convert.ToString(backups.SelectedItem));
        if (Confirm("Roll back to this backup?\n\nOT Cred restores the RD Gateway plug-in selections and its registry state from:\n" + dir + Recovery, "Roll back", true)) {
            Run("Roll back", o => o.Restore(dir, false));
        }
    }

    void RemoveGartavoGateway() {
        // The action stops early when no older gateway is present, so nothing is confirmed or run
        // for nothing.
        if (!GatewayOperations.GartavoGatewayPresent()) {
            Tell("No old Gartavo RD Gateway found\n\nThere is nothing to remove on this computer.");
            return;
        }
        if (Confirm("Remove the old Gartavo RD Gateway 2.1 from this computer?\n\nRD Gateway switches to the Windows plug-ins (connections restart), the old plug-in is unregistered, and its registry keys, scheduled tasks and the folders C:\\Program Files\\Gartavo and C:\\ProgramData\\Gartavo are archived, then deleted. Old Gartavo connection files stop working.\n\nAfterwards, click Set up the gateway on the Start page." + Recovery, "Remove", true)) {
            Run("Remove old Gartavo gateway", o => o.RemoveGartavoGateway());
        }
    }

    /// <summary>
    /// Copies raw values from the controls without checking them. The backend list comes from the
    /// "targets" entry of the installed policy, or is empty when there is no policy.
    /// </summary>
    GatewaySettings Collect() {
        var settings = new GatewaySettings {
            GatewayFqdn = fqdn.Text,
            Backend = backend.Text,
            Backends = GatewayOperations.PolicyExists ? Sys.List(GatewayOperations.ReadPolicy(), "targets") : new List<string>(),
            AuthorizedUser = user.Text,
            RestrictClientIP = restrict.Checked,
            CertificateThumbprint = SelectedThumbprintQuiet() ?? ""
        };
        settings.ClientIPs = clients.Text.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        // Each redirection checkbox writes its state under the same key.
        foreach (var entry in redirect) {
            settings.Redirections[entry.Key] = entry.Value.Checked;
        }
        return settings;
    }

    /// <summary>
    /// Returns null after reporting the error in the log and a dialog, so every caller must check
    /// for null.
    /// </summary>
    GatewaySettings Settings(bool needCertificate) {
        try {
            GatewaySettings settings = Collect();
            settings.Normalize();
            if (needCertificate) {
                settings.RequireCertificate();
            }
            // The normalized backend and user are written back to the controls, so the screen
            // shows what will be used.
            backend.Text = settings.Backend;
            user.Text = settings.AuthorizedUser;
            return settings;
        } catch (Exception ex) {
            Write(ex.Message);
            ShowError("Check the settings", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Never returns null. A normalization error is ignored, so the result may be only partly
    /// normalized.
    /// </summary>
    GatewaySettings SettingsLoose() {
        GatewaySettings settings = Collect();
        try {
            settings.Normalize();
        } catch {
        }
        return settings;
    }

    void LoadSettings(bool installedPolicy) {
        LoadSettings(installedPolicy, false);
    }

    void LoadSettings(bool installedPolicy, bool quiet) {
        GatewaySettings stored = null;
        try {
            // The settings come either from the installed policy (null when none exists) or from
            // the saved settings file. A read error is logged and treated as no settings.
            stored = installedPolicy
                ? (GatewayOperations.PolicyExists ? GatewaySettings.FromPolicy(GatewayOperations.ReadPolicy()) : null)
                : GatewaySettings.Load();
        } catch (Exception ex) {
            Write("Could not read the settings: " + ex.Message);
        }
        // With no settings found, only the redirection checkboxes return to their defaults. The
        // other fields keep their text.
        if (stored == null) {
            if (installedPolicy && !quiet) {
                SetActivity("No gateway is installed yet.", Ui.Muted);
            }
            foreach (var entry in redirect) {
                entry.Value.Checked = GatewaySettings.DefaultRedirections()[entry.Key];
            }
            return;
        }
        if (installedPolicy) {
            // The installed name is kept, and it fills the wizard name field only if the user has
            // not edited that field.
            installedGateway = stored.GatewayFqdn ?? "";
            KeepInstalledName();
            if (!nameEdited && installedGateway.Length > 0) {
                wizName.Text = installedGateway;
            }
        }
        fqdn.Text = stored.GatewayFqdn;
        backend.Text = stored.Backend;
        user.Text = stored.AuthorizedUser;
        restrict.Checked = stored.RestrictClientIP;
        clients.Text = string.Join(", ", stored.ClientIPs);
        foreach (var entry in redirect) {
            entry.Value.Checked = stored.Redirections[entry.Key];
        }
        // An empty stored thumbprint leaves the current certificate selection alone.
        if (!string.IsNullOrEmpty(stored.CertificateThumbprint)) {
            SelectCertificate(stored.CertificateThumbprint);
        }
        // Only loading from the installed policy reports success in the activity line, and quiet
        // turns that off.
        if (installedPolicy && !quiet) {
            SetActivity("✓  Loaded the installed settings. Check the certificate before you repair the gateway.", Ui.Green);
        }
    }

    void RefreshCertificates() {
        // The selection is restored in order of preference: the earlier selection, then the
        // certificate the installed gateway uses (errors ignored), then the only certificate in
        // the wizard's list.
        string selected = SelectedThumbprintQuiet();
        ListCertificates(Sys.UsableCertificates());
        if (selected != null) {
            SelectCertificate(selected);
        } else if (GatewayOperations.PolicyExists) {
            try { SelectCertificate(Sys.CertHashText(Sys.Gateway())); } catch { }
        } else if (wizCertList.Count == 1) {
            SelectCertificate(wizCertList[0].Thumbprint);
        }
    }

    void ListCertificates(List<X509Certificate2> list) {
        certificateList = list;
        certificates.Items.Clear();
        foreach (X509Certificate2 cert in certificateList) {
            // A certificate whose subject equals its issuer is shown as self-signed. Otherwise the
            // issuer's simple name is shown.
            string kind = cert.Subject == cert.Issuer ? "self-signed" : cert.GetNameInfo(X509NameType.SimpleName, true);
            certificates.Items.Add(cert.GetNameInfo(X509NameType.SimpleName, false) + "  ·  " + kind
                + "  ·  expires " + cert.NotAfter.ToString("yyyy-MM-dd") + "  ·  " + cert.Thumbprint);
        }
        // The wizard list leaves out self-signed certificates, so its indexes do not match those
        // of the full list.
        wizCertList = certificateList.Where(c => c.Subject != c.Issuer).ToList();
        wizCerts.Items.Clear();
        foreach (X509Certificate2 cert in wizCertList) {
            wizCerts.Items.Add(cert.GetNameInfo(X509NameType.SimpleName, false)
                + "   (" + cert.GetNameInfo(X509NameType.SimpleName, true) + ", valid until " + cert.NotAfter.ToString("d MMM yyyy") + ")");
        }
    }
}
