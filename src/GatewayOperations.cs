/*
 * Installs, activates, repairs and rolls back a Remote Desktop Gateway authentication and
 * authorization plug-in on Windows Server. It drives the gateway through its WMI object, the COM
 * registration in HKLM, IIS's applicationHost.config and an external token tool that owns the
 * signing keys. The JSON policy at Sys.ConfigPath is the shared state. Some methods edit it
 * directly through Sys.WritePolicy. Others change it through token-tool verbs run by RunToken,
 * which puts the file's ACL back and then re-grants the worker identities. The intended order is
 * Install, then Activate. Install, Activate, Reset, payload updates and the policy edits first
 * take a timestamped backup that Restore can replay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class GatewayOperations
{
    /// <summary>
    /// Scheduler path of the daily maintenance job. TaskExists queries it and
    /// InstallMaintenanceTask creates it with /F, so running that again overwrites the job instead
    /// of failing.
    /// </summary>
    const string TaskName = @"OTCred\RD Gateway maintenance";
    /// <summary>
    /// Optional sink for progress lines. It is also passed straight into Sys.Run for child-process
    /// output, so a null sink silences both this class and the tools it launches.
    /// </summary>
    private readonly Action<string> log;
    /// <summary>
    /// Folder that holds the shipped DLL, the token tool and payload-manifest.json. PayloadFile
    /// resolves every payload name against it.
    /// </summary>
    public readonly string PackageDirectory;

    public GatewayOperations(Action<string> log, string packageDirectory)
    {
        this.log = log;
        this.PackageDirectory = packageDirectory;
    }

    private void Log(string text)
    {
        if (log != null) log(text);
    }

    private string PayloadFile(string name)
    {
        return Path.Combine(PackageDirectory, name);
    }

    // ------------------------------------------------------------ policy IO

    public static bool PolicyExists { get { return File.Exists(Sys.ConfigPath); } }

    /// <summary>
    /// Throws instead of returning an empty map. Every caller that edits the policy therefore stops
    /// before changing anything when no policy is installed.
    /// </summary>
    public static Dictionary<string, object> ReadPolicy()
    {
        if (!PolicyExists) throw new GatewayException("No gateway policy is installed. Use Install first.");
        return Sys.ReadJson(Sys.ConfigPath);
    }

    /// <summary>
    /// Decides whether the settings describe the policy already installed, so Install and Activate
    /// can keep its keys and profiles. The policy must be version 2 and must hold at least one
    /// signing key. A skeleton that the token tool never initialized therefore never matches.
    /// Targets and redirections are not compared.
    /// </summary>
    private static bool PolicyMatches(Dictionary<string, object> p, GatewaySettings s)
    {
        // A missing "version" becomes 0, which fails the check, as does an empty "keys" map.
        if (Convert.ToInt32(p.ContainsKey("version") ? p["version"] : 0) != 2 || Sys.Obj(p, "keys").Count == 0) return false;
        // An absent restrictClientIP flag counts as true, as it does in Inspect and SecurityAudit.
        bool restrict = Sys.Bool(p, "restrictClientIP", true);
        // The gateway name is compared case-insensitively. The settings' user only has to appear
        // somewhere in the policy's user list.
        if (!string.Equals(Sys.Str(p, "gateway"), s.GatewayFqdn, StringComparison.OrdinalIgnoreCase) ||
            !Sys.List(p, "users").Contains(s.AuthorizedUser, StringComparer.OrdinalIgnoreCase) || restrict != s.RestrictClientIP) return false;
        if (restrict &&
            string.Join("|", s.ClientIPs.OrderBy(x => x)) != string.Join("|", Sys.List(p, "clients").OrderBy(x => x))) return false;
        return true;
    }

    /// <summary>
    /// Builds the first policy written by Install. Both "keys" and "activeKey" hold placeholders
    /// that the token tool's init verb fills in afterwards. The numeric limits are fixed here;
    /// Reset and the other editors keep whatever values the file already has.
    /// </summary>
    private static Dictionary<string, object> NewPolicy(GatewaySettings s, string ledger)
    {
        return new Dictionary<string, object>
        {
            { "version", 2 },
            { "audience", "otcred-rdg-access" },
            { "gateway", s.GatewayFqdn },
            { "issuer", "otcred-gateway-issuer" },
            { "activeKey", "initialize-with-OTCredToken" },
            { "ledgerMode", "local-durable" },
            { "ledger", ledger },
            { "users", new[] { s.AuthorizedUser } },
            { "targets", s.Backends.ToArray() },
            { "clients", s.ClientIPs.ToArray() },
            { "restrictClientIP", s.RestrictClientIP },
            { "redirections", s.Redirections.ToDictionary(p => p.Key, p => (object)p.Value) },
            { "maxLifetime", 180 },
            { "skew", 15 },
            { "sessionMinutes", 120 },
            { "idleMinutes", 15 },
            { "keys", new Dictionary<string, object>() }
        };
    }

    /// <summary>
    /// Prefers the installed token tool and falls back to the copy in the package folder. Verbs
    /// therefore still work before Install has copied the tool into place.
    /// </summary>
    private string Token
    {
        get
        {
            if (!File.Exists(Sys.InstalledToken)) return PayloadFile("OTCredToken.exe");
            return Sys.InstalledToken;
        }
    }

    // Runs a token tool verb against the policy; the policy's ACL is put back afterwards.
    private void RunToken(string arguments, string failure)
    {
        RunToken(arguments, failure, null);
    }

    /// <summary>
    /// Order matters here. The ACL is captured, the tool runs, and the ACL is put back in a finally
    /// block, so it is restored even when Sys.Run throws. Only after that is the exit code checked,
    /// and only a successful run re-applies the worker grants. Each output line goes to the
    /// optional list and to the log.
    /// </summary>
    private void RunToken(string arguments, string failure, List<string> output)
    {
        // The tool may write a new copy of the policy. Saving the access rules first lets the
        // finally block put back exactly the rules that existed before. When no policy existed,
        // nothing is saved and nothing is restored.
        FileSecurity saved = File.Exists(Sys.ConfigPath) ? File.GetAccessControl(Sys.ConfigPath) : null;
        int code;
        try
        {
            code = Sys.Run(Token, arguments, delegate(string line) { if (output != null) output.Add(line); Log(line); }, false);
        }
        finally
        {
            // Restores only when the file still exists. A verb that leaves no file at that path
            // skips the restore instead of failing in the finally block.
            if (saved != null && File.Exists(Sys.ConfigPath)) File.SetAccessControl(Sys.ConfigPath, saved);
        }
        if (code != 0) throw new GatewayException(failure);
        // Runs after every successful verb, because the tool may change the policy or the ledger.
        // It also throws if a worker identity cannot be resolved or is a broad group.
        EnsureWorkerAccess();
    }

    // ------------------------------------------------------------ payload checks

    public void VerifyPayload()
    {
        // Checks the payload before anything is installed. The manifest must be a JSON array of
        // exactly two entries, one for the DLL and one for the token tool, with no repeats. Each
        // listed file must exist, match its SHA-256 and pass the signature assertion. Any mismatch
        // throws.
        string manifestFile = PayloadFile("payload-manifest.json");
        if (!File.Exists(manifestFile)) throw new GatewayException("payload-manifest.json is missing next to the manager. Run the signed OT Cred RD Gateway setup.");
        // JavaScriptSerializer returns JSON arrays as object[] and JSON objects as
        // Dictionary<string, object>. The foreach cast below throws if an entry is anything other
        // than an object.
        object streamed = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(File.ReadAllText(manifestFile));
        object[] entries = streamed as object[];
        if (entries == null || entries.Length != 2)
            throw new GatewayException("Unexpected payload manifest.");
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Dictionary<string, object> e in entries)
        {
            string name = Sys.Str(e, "File");
            // The allowed names are matched with ordinal, case-sensitive !=, while the duplicate
            // set ignores case. Each name must therefore be spelled exactly as shown, and each may
            // appear only once.
            if ((name != "OTCredRDGateway.dll" && name != "OTCredToken.exe") || !seen.Add(name)) throw new GatewayException("Unexpected payload manifest entry.");
            string path = PayloadFile(name);
            // The hash text is compared case-insensitively, so upper- and lower-case hex digests
            // from the manifest are both accepted.
            if (!File.Exists(path) || !string.Equals(Sys.Sha256(path), Sys.Str(e, "SHA256"), StringComparison.OrdinalIgnoreCase))
                throw new GatewayException("Gateway payload hash verification failed: " + name);
            Sys.AssertSignedPayload(path);
        }
        // This only chooses the log message. Enforcement is the per-file AssertSignedPayload call
        // above. The test-build warning appears only when the build flag is set and either file
        // fails the publisher check.
        if (Sys.UnsignedTestBuild && (!Sys.SignedByGartavo(PayloadFile("OTCredRDGateway.dll")) ||
            !Sys.SignedByGartavo(PayloadFile("OTCredToken.exe"))))
            Log("TEST BUILD: payload hashes match, but the files are not signed. Signature check is off " +
                "in this build; never deploy it to customers.");
        else Log("Payload verified: hashes match and both files are signed by GARTAVO TECHNOLOGIES PRIVATE LIMITED.");
    }

    // ------------------------------------------------------------ worker access

    // Identities the Gateway service and its RPC application pools run as.
    // Broad groups are refused.
    public List<string> WorkerIdentities()
    {
        // Collects the accounts that need access to the policy: the TSGateway service account,
        // plus the pool identity of every IIS application whose path starts with /rpc. Each
        // candidate is resolved to a SID before the list is returned. An unresolvable name throws
        // from NTAccount.Translate, and a broad group is refused.
        List<string> result = new List<string>();
        ManagementObject gateway = Sys.First(@"root\CIMV2", "SELECT StartName FROM Win32_Service WHERE Name='TSGateway'");
        string serviceIdentity = gateway == null ? "" : Sys.Prop(gateway, "StartName");
        // The service reports NetworkService under different spellings. Mapping them to the
        // canonical account name lets the later Distinct merge it with a pool that runs as
        // NetworkService.
        if (Regex.IsMatch(serviceIdentity, "NetworkService|NETWORK SERVICE", RegexOptions.IgnoreCase))
            result.Add(@"NT AUTHORITY\NETWORK SERVICE");
        else if (string.Equals(serviceIdentity, "LocalSystem", StringComparison.OrdinalIgnoreCase))
            result.Add(@"NT AUTHORITY\SYSTEM");
        else if (serviceIdentity != "") result.Add(serviceIdentity);

        // A server without IIS has no applicationHost.config, so only the service account is
        // returned.
        string hostConfig = Path.Combine(Sys.Windows, @"System32\inetsrv\config\applicationHost.config");
        if (File.Exists(hostConfig))
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(hostConfig);
            System.Xml.XmlNode pools = doc.SelectSingleNode("/configuration/system.applicationHost/applicationPools");
            System.Xml.XmlElement processDefaults = pools == null ? null : pools.SelectSingleNode("applicationPoolDefaults/processModel") as System.Xml.XmlElement;
            System.Xml.XmlNode sites = doc.SelectSingleNode("/configuration/system.applicationHost/sites");
            System.Xml.XmlElement siteDefaults = sites == null ? null : sites.SelectSingleNode("applicationDefaults") as System.Xml.XmlElement;
            foreach (System.Xml.XmlElement app in doc.SelectNodes("/configuration/system.applicationHost/sites/site/application"))
            {
                // Matches any application path that starts with /rpc, ignoring case, such as
                // "/rpc" and "/rpcWithCert".
                if (!Regex.IsMatch(app.GetAttribute("path"), "^/rpc", RegexOptions.IgnoreCase)) continue;
                // The XPath selects site/application elements, so the parent node is always the
                // site element.
                System.Xml.XmlElement site = (System.Xml.XmlElement)app.ParentNode;
                System.Xml.XmlElement appDefaults = site.SelectSingleNode("applicationDefaults") as System.Xml.XmlElement;
                string poolName = app.GetAttribute("applicationPool");
                // The pool name falls back from the application, to the site's
                // applicationDefaults, to the global sites/applicationDefaults, and finally to
                // "DefaultAppPool".
                if (poolName == "" && appDefaults != null) poolName = appDefaults.GetAttribute("applicationPool");
                if (poolName == "" && siteDefaults != null) poolName = siteDefaults.GetAttribute("applicationPool");
                if (poolName == "") poolName = "DefaultAppPool";
                System.Xml.XmlElement pool = null;
                // The loop does not stop at the first match, so the last pool with the given name
                // wins. If no pool matches, or the pool has no processModel child, pool stays null
                // and the defaults apply.
                if (pools != null)
                    foreach (System.Xml.XmlElement candidate in pools.SelectNodes("add"))
                        if (string.Equals(candidate.GetAttribute("name"), poolName, StringComparison.OrdinalIgnoreCase))
                            pool = candidate.SelectSingleNode("processModel") as System.Xml.XmlElement;
                // The identity type falls back the same way: the pool's processModel, then
                // applicationPoolDefaults/processModel, then IIS's implicit
                // ApplicationPoolIdentity. For example, a pool "RDG" with no identityType and no
                // defaults yields "IIS APPPOOL\RDG".
                string identity = pool != null && pool.HasAttribute("identityType") ? pool.GetAttribute("identityType")
                    : processDefaults != null && processDefaults.HasAttribute("identityType") ? processDefaults.GetAttribute("identityType")
                    : "ApplicationPoolIdentity";
                switch (identity)
                {
                    case "ApplicationPoolIdentity": result.Add(@"IIS APPPOOL\" + poolName); break;
                    case "NetworkService": result.Add(@"NT AUTHORITY\NETWORK SERVICE"); break;
                    case "LocalSystem": result.Add(@"NT AUTHORITY\SYSTEM"); break;
                    // SpecificUser's userName is read from the pool, then from applicationPoolDefaults,
                    // like identityType.
                    case "SpecificUser": result.Add(pool != null && pool.HasAttribute("userName") ? pool.GetAttribute("userName")
                        : processDefaults != null ? processDefaults.GetAttribute("userName") : ""); break;
                    // Any identityType outside these four cases stops the operation, so no access
                    // is granted to an identity this switch does not handle.
                    default: throw new GatewayException("Unsupported RPC worker identity: " + identity);
                }
            }
        }
        // Blank names are dropped, for example a SpecificUser pool without a userName. Duplicates
        // are merged case-insensitively.
        result = result.Where(w => w != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (string w in result)
        {
            string sid = ((SecurityIdentifier)new NTAccount(w).Translate(typeof(SecurityIdentifier))).Value;
            // Refuses the four well-known broad-group SIDs named in the message, so
            // EnsureWorkerAccess never grants policy read or ledger modify rights to a whole
            // group.
            if (sid == "S-1-1-0" || sid == "S-1-5-11" || sid == "S-1-5-32-545" || sid == "S-1-5-32-568")
                throw new GatewayException("Broad Users/Authenticated Users/IIS_IUSRS/Everyone grants refused: " + w);
        }
        return result;
    }

    // ------------------------------------------------------------ backup

    public string Backup()
    {
        // Writes a restorable snapshot into a new folder named by Sys.Stamp under BackupRoot and
        // returns that folder's path. It holds registry exports, the previously registered DLL and
        // policy, their access rules in SDDL, the gateway's plug-in selections and certificate
        // hash, plus the gateway and HTTPS settings as text for reference.
        string backup = Path.Combine(Sys.BackupRoot, Sys.Stamp());
        Sys.ProtectFolder(backup);
        ManagementObject gateway = Sys.Gateway();
        List<object> registry = new List<object>();
        List<object> files = new List<object>();
        List<object> acls = new List<object>();
        // Files are numbered by position, and Restore reads each name from the recorded "File"
        // field instead of recomputing it. A key that was absent still uses up a number and is
        // recorded with Existed=false.
        int counter = 0;
        foreach (string key in Sys.ProjectKeys.Concat(new[] { Sys.EventSourceKey }))
        {
            string fileName = "registry-" + (counter++) + ".reg";
            bool existed = Sys.KeyExists(key);
            if (existed) Sys.RegExport(key, Path.Combine(backup, fileName));
            // The Existed flag lets Restore delete a key that this tool created after the backup
            // was taken.
            registry.Add(new Dictionary<string, object> { { "Key", key }, { "Existed", existed }, { "File", fileName } });
        }
        string previous = Sys.RegDefault(@"SOFTWARE\Classes\CLSID\" + Sys.AuthClsid + @"\InprocServer32");
        // RegDefault yields null when the class is not registered, and then no DLL is saved.
        if (previous != null && File.Exists(previous))
        {
            File.Copy(previous, Path.Combine(backup, "previous-OTCredRDGateway.dll"));
            files.Add(new Dictionary<string, object> { { "Path", previous }, { "Backup", "previous-OTCredRDGateway.dll" } });
        }
        if (PolicyExists)
        {
            File.Copy(Sys.ConfigPath, Path.Combine(backup, "previous-config.json"));
            files.Add(new Dictionary<string, object> { { "Path", Sys.ConfigPath }, { "Backup", "previous-config.json" } });
            // Also save the prior access rules so a restore can put them back.
            string prevLedger = Sys.Str(ReadPolicy(), "ledger");
            foreach (string p in new[] { Sys.ConfigPath, prevLedger, Sys.InstalledRoot })
            {
                // Only the Access section (the DACL) is saved; owner and audit rules are not.
                // Files are checked before directories because the config path is a file and
                // InstalledRoot is a folder.
                if (File.Exists(p)) acls.Add(new Dictionary<string, object> { { "Path", p }, { "Sddl", File.GetAccessControl(p).GetSecurityDescriptorSddlForm(AccessControlSections.Access) } });
                else if (p != "" && Directory.Exists(p)) acls.Add(new Dictionary<string, object> { { "Path", p }, { "Sddl", Directory.GetAccessControl(p).GetSecurityDescriptorSddlForm(AccessControlSections.Access) } });
            }
        }
        // Version 3 added the "Acls" list; Restore still accepts version 2 snapshots without it.
        // The machine name is stored so that Restore refuses to apply the snapshot on another
        // computer.
        Dictionary<string, object> snapshot = new Dictionary<string, object>
        {
            { "Version", 3 },
            { "Computer", Environment.MachineName },
            { "Time", DateTime.UtcNow.ToString("o") },
            { "AuthenticationPluginName", Sys.Prop(gateway, "AuthenticationPluginName") },
            { "AuthorizationPluginName", Sys.Prop(gateway, "AuthorizationPluginName") },
            { "CertHashHex", Sys.CertHashText(gateway) },
            { "Registry", registry },
            { "Files", files },
            { "Acls", acls }
        };
        File.WriteAllText(Path.Combine(backup, "snapshot.json"), Sys.ToJson(snapshot), new UTF8Encoding(false));
        Dictionary<string, object> fullState = new Dictionary<string, object>();
        // Byte-array properties are skipped. The certificate hash is already stored as hex in the
        // snapshot.
        foreach (PropertyData pd in gateway.Properties)
            if (pd.Value != null && !(pd.Value is byte[])) fullState[pd.Name] = Convert.ToString(pd.Value);
        File.WriteAllText(Path.Combine(backup, "gateway-settings.json"), Sys.ToJson(fullState), new UTF8Encoding(false));
        // The HTTPS binding listing is saved for reference only; Restore does not read it.
        File.WriteAllText(Path.Combine(backup, "https-bindings.txt"), Sys.Capture(Sys.System32("netsh.exe"), "http show sslcert"));
        Log("Backup: " + backup);
        return backup;
    }

    /// <summary>
    /// All validation runs before any change: the snapshot version, the machine name, non-empty
    /// plug-in names, and that every registry key is on the allowlist. Then the plug-in selection,
    /// the optional certificate, the registry keys and the ACLs are restored in turn. The selection
    /// is read back at the end.
    /// </summary>
    public void Restore(string backup, bool restoreCertificate)
    {
        Dictionary<string, object> snapshot = Sys.ReadJson(Path.Combine(backup, "snapshot.json"));
        int snapVer = Convert.ToInt32(snapshot["Version"]);
        // && binds tighter than ||, so this reads as "version is neither 2 nor 3, or the computer
        // differs".
        if (snapVer != 2 && snapVer != 3 || !string.Equals(Sys.Str(snapshot, "Computer"), Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            throw new GatewayException("Snapshot version or computer mismatch.");
        string authName = Sys.Str(snapshot, "AuthenticationPluginName"), policyName = Sys.Str(snapshot, "AuthorizationPluginName");
        if (authName == "" || policyName == "") throw new GatewayException("Snapshot lacks the previous plug-in selections.");
        // Only undo what this tool manages: never touch another product's registry state (e.g. legacy Gartavo keys).
        Regex managedKeys = new Regex(@"^(SOFTWARE\\(OTCred\\RDGateway|Classes\\(CLSID\\\{(D339BF30-EBDE-46E5-B055-3F230423A671|5BCD1963-47A8-421A-9AEA-5AE44708CCD0)\}|OTCred\.RDG\.(Auth|Policy))|Microsoft\\Terminal Server Gateway\\(Authentication|Authorization) plug-ins\\OTCred\.RDG\.(Auth|Policy))|SYSTEM\\CurrentControlSet\\Services\\EventLog\\Application\\OTCredRDGateway)$");
        List<Dictionary<string, object>> regEntries = ((System.Collections.IEnumerable)snapshot["Registry"]).Cast<Dictionary<string, object>>().ToList();
        foreach (Dictionary<string, object> entry in regEntries)
            if (!managedKeys.IsMatch(Sys.Str(entry, "Key")))
                throw new GatewayException("Snapshot contains an unexpected registry path.");
        ManagementObject gateway = Sys.Gateway();
        Sys.Call(gateway, "SetAuthenticationPlugin", authName);
        Sys.Call(gateway, "SetAuthorizationPlugin", policyName);
        // Pools are recycled after the selection changes, in the same order Activate uses.
        Sys.Call(gateway, "RecycleRpcApplicationPools");
        if (restoreCertificate)
        {
            byte[] hash = null;
            string hex = Sys.Str(snapshot, "CertHashHex");
            // Parses the hex hash two characters at a time. For example, "A1B2" becomes [0xA1,
            // 0xB2]; with an odd length the last character is dropped by the integer division.
            // Older snapshots store "CertHash" as a JSON number array instead.
            if (hex != "")
                hash = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            else if (snapshot.ContainsKey("CertHash") && snapshot["CertHash"] is object[])
                hash = ((object[])snapshot["CertHash"]).Select<object, byte>(Convert.ToByte).ToArray();
            // When the certificate is requested but the snapshot has no hash, this throw happens
            // after the plug-in selection has already been switched back.
            if (hash == null || hash.Length == 0) throw new GatewayException("No previous TLS binding in this snapshot.");
            Sys.Call(gateway, "SetCertificate", hash);
            Sys.Call(gateway, "Configure");
        }
        foreach (Dictionary<string, object> entry in regEntries)
        {
            string key = Sys.Str(entry, "Key");
            // Every recorded key is deleted first; DeleteSubKeyTree with false does not throw if
            // the key is missing. Only keys that existed at backup time are re-imported, so keys
            // created after the backup disappear.
            if (Sys.KeyExists(key)) Registry.LocalMachine.DeleteSubKeyTree(key, false);
            if (Sys.Bool(entry, "Existed", false)) Sys.RegImport(Path.Combine(backup, Sys.Str(entry, "File")));
        }
        // Version 2 snapshots have no "Acls" entry. Paths that no longer exist are skipped without
        // an error.
        if (snapshot.ContainsKey("Acls") && snapshot["Acls"] != null)
            foreach (Dictionary<string, object> entry in (System.Collections.IEnumerable)snapshot["Acls"])
            {
                string p = Sys.Str(entry, "Path"), sddl = Sys.Str(entry, "Sddl");
                if (File.Exists(p))
                {
                    // Only the access rules are replaced; the current owner is kept.
                    FileSecurity sec = File.GetAccessControl(p); sec.SetSecurityDescriptorSddlForm(sddl, AccessControlSections.Access); File.SetAccessControl(p, sec);
                }
                else if (Directory.Exists(p))
                {
                    DirectorySecurity sec = Directory.GetAccessControl(p); sec.SetSecurityDescriptorSddlForm(sddl, AccessControlSections.Access); Directory.SetAccessControl(p, sec);
                }
            }
        // A fresh WMI object is read, so the check sees the gateway's actual state and not the
        // cached one.
        ManagementObject restored = Sys.Gateway();
        if (Sys.Prop(restored, "AuthenticationPluginName") != authName || Sys.Prop(restored, "AuthorizationPluginName") != policyName)
            throw new GatewayException("Rollback verification failed.");
        Log("Restored plug-in selections " + authName + " / " + policyName + " and project registry state from " + backup + ".");
    }

    public static List<string> Backups()
    {
        // Lists only folders that contain snapshot.json, ordered by folder path from highest to
        // lowest.
        if (!Directory.Exists(Sys.BackupRoot)) return new List<string>();
        return Directory.GetDirectories(Sys.BackupRoot).Where(d => File.Exists(Path.Combine(d, "snapshot.json")))
            .OrderByDescending(d => d).ToList();
    }

    // ------------------------------------------------------------ diagnostics

    public void Inspect(GatewaySettings s)
    {
        // A read-only report. A failed WMI query is caught and logged, so the policy, listener and
        // reachability lines still appear. Product type 1 is flagged as a client edition.
        Log("Computer: " + Environment.MachineName + "  OS product type: " + Sys.ProductType() + (Sys.ProductType() == 1 ? " (client PC: RD Gateway needs Windows Server)" : " (server)"));
        Log("RD Gateway role: " + (Sys.ServiceExists("TSGateway") ? "installed" : "not installed"));
        if (Sys.ServiceExists("TSGateway"))
        {
            try
            {
                ManagementObject g = Sys.Gateway();
                Log("Plug-ins: " + Sys.Prop(g, "AuthenticationPluginName") + " / " + Sys.Prop(g, "AuthorizationPluginName") +
                    "; configured: " + Sys.Prop(g, "IsConfigured") + "; TLS certificate: " + Sys.CertHashText(g));
            }
            catch (Exception ex) { Log("Gateway WMI: " + ex.Message); }
        }
        if (PolicyExists)
        {
            Dictionary<string, object> p = ReadPolicy();
            Log("Policy: gateway=" + Sys.Str(p, "gateway") + " users=" + string.Join(",", Sys.List(p, "users")) +
                " targets=" + string.Join(",", Sys.List(p, "targets")) + " IP restriction=" + Sys.Bool(p, "restrictClientIP", true) +
                " clients=" + string.Join(",", Sys.List(p, "clients")));
            Dictionary<string, object> profiles = Sys.Obj(p, "permanentProfiles");
            Log("Signing keys: " + Sys.Obj(p, "keys").Count + "; permanent RDP profiles: " + profiles.Count +
                " (" + profiles.Values.Cast<Dictionary<string, object>>().Count(x => Sys.Bool(x, "enabled", false)) + " enabled)");
            Log("Maintenance task: " + (TaskExists() ? "scheduled" : "not scheduled"));
        }
        else Log("Policy: not installed.");
        // Shows listeners on 443 and 3389 only, deduplicated by their endpoint text.
        var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Where(e => e.Port == 443 || e.Port == 3389).Select(e => e.ToString()).Distinct();
        Log("Listening: " + string.Join(", ", listeners));
        if (s != null)
        {
            // When Backends is empty, the single Backend field is probed instead. Blank names are
            // skipped, and each probe waits up to 5 seconds.
            foreach (string probe in (s.Backends.Count > 0 ? s.Backends : new List<string> { s.Backend }))
                if (probe != "") Log("Computer " + probe + " (port 3389) reachable from here: " + (Sys.TcpOpen(probe, 3389, 5000) ? "yes" : "NO"));
            if (s.GatewayFqdn != "") Log("Gateway " + s.GatewayFqdn + ":443 reachable: " + Sys.TcpOpen(s.GatewayFqdn, 443, 5000));
        }
        Log("Inspection only. No changes made.");
    }

    // ------------------------------------------------------------ role + install

    public sealed class RoleFeature
    {
        public string Name;
        /// <summary>
        /// True for the gateway feature itself or for a top-level feature (depth 1), so a caller
        /// can tell main features from their dependencies.
        /// </summary>
        public bool Main;
    }

    // Feature names come from Windows itself; -WhatIf only previews the
    // dependencies and changes nothing.
    public static List<RoleFeature> RoleFeaturesToInstall(out bool restart)
    {
        // Returns an empty list when the TSGateway service already exists. Otherwise it runs a
        // -WhatIf install and parses two line types: "F|depth|name|display" for each feature, and
        // "R|value" for the restart flag.
        restart = false;
        var features = new List<RoleFeature>();
        if (Sys.ServiceExists("TSGateway")) return features;
        // The script looks up each feature's depth in a hashtable keyed by feature name, so a
        // feature that Get-WindowsFeature does not return prints an empty depth. 6>$null drops the
        // information stream so it cannot mix with the parsed lines.
        string output = Sys.Capture(Sys.PowerShellExe,
            "-NoProfile -NonInteractive -Command \"$r=Install-WindowsFeature RDS-Gateway -IncludeManagementTools -WhatIf -WarningAction SilentlyContinue 6>$null; " +
            "$d=@{}; if($r.FeatureResult){foreach($w in Get-WindowsFeature -Name @($r.FeatureResult | ForEach-Object Name)){$d[$w.Name]=$w.Depth}}; " +
            "foreach($f in $r.FeatureResult){'F|'+$d[$f.Name]+'|'+$f.Name+'|'+$f.DisplayName}; 'R|'+[string]$r.RestartNeeded\"");
        foreach (string line in output.Split(new[] { '\n' }))
        {
            string t = line.Trim();
            if (t.StartsWith("F|"))
            {
                string[] part = t.Split(new[] { '|' }, 4);
                // Split with a limit of 4 keeps any "|" inside the display name. Entries with a
                // blank display name, or a display name already listed, are skipped.
                if (part.Length < 4 || part[3] == "" || features.Any(f => f.Name == part[3])) continue;
                features.Add(new RoleFeature { Name = part[3], Main = part[1] == "1" || string.Equals(part[2], "RDS-Gateway", StringComparison.OrdinalIgnoreCase) });
            }
            else if (t.StartsWith("R|")) restart = t.Substring(2) != "No";
        }
        // If no feature lines could be parsed, one generic entry is returned so the caller always
        // has something to show.
        if (features.Count == 0) features.Add(new RoleFeature { Name = "Remote Desktop Gateway (with the Windows features it needs)", Main = true });
        return features;
    }

    public void Install(GatewaySettings s, bool installRole)
    {
        // Install refuses in this order: not admin, missing certificate, client OS, an existing
        // policy that differs, a bad certificate, a bad payload, the role missing without
        // permission, or a foreign plug-in already selected. None of these steps changes anything,
        // so the backup is taken only after all of them pass.
        Sys.AssertAdmin();
        s.Normalize();
        s.RequireCertificate();
        if (Sys.ProductType() == 1) throw new GatewayException("RD Gateway requires Windows Server, not a Windows 10/11 PC.");
        // Captured once, so the later branches still agree after this run has created the policy.
        bool policyPresent = PolicyExists;
        if (policyPresent)
        {
            if (!PolicyMatches(ReadPolicy(), s))
                throw new GatewayException("The installed policy differs from these settings. Nothing was changed. Use 'Load installed policy' to repair it, or 'Apply / reset configuration' for an intentional change.");
            Log("Matching policy found: signing keys, permanent profiles and ledger are kept.");
        }
        X509Certificate2 certificate = Sys.MachineCertificate(s.CertificateThumbprint);
        // A non-null return is only logged; Install continues.
        string certWarning = Sys.AssertGatewayCertificate(certificate, s.GatewayFqdn); if (certWarning != null) Log(certWarning);
        Log("TLS certificate: " + certificate.Subject + ", expires " + certificate.NotAfter.ToString("yyyy-MM-dd"));
        VerifyPayload();
        if (!Sys.ServiceExists("TSGateway"))
        {
            if (!installRole) throw new GatewayException("The RD Gateway role is not installed.");
            Log("Installing the RD Gateway role and the Windows features it needs. This usually takes a few minutes; Windows does not restart by itself...");
            // The script maps a failed result to exit 1 and a needed restart to 3010. Any other
            // non-zero exit code is treated as a failure.
            int roleCode = Sys.Run(Sys.PowerShellExe,
                "-NoProfile -NonInteractive -Command \"$r=Install-WindowsFeature RDS-Gateway -IncludeManagementTools; " +
                "if(-not $r.Success){exit 1}; if([string]$r.RestartNeeded -eq 'Yes'){exit 3010}\"", log, false);
            if (roleCode == 3010) throw new GatewayException("The RD Gateway role was installed but Windows must restart first. Restart at a convenient time, then run Install again.");
            if (roleCode != 0) throw new GatewayException("RD Gateway role installation failed.");
        }

        ManagementObject gw = Sys.Gateway();
        string auth = Sys.Prop(gw, "AuthenticationPluginName"), pol = Sys.Prop(gw, "AuthorizationPluginName");
        // Each plug-in slot must be "native" or already this tool's own ProgID. For example, auth
        // "native" with policy set to this tool's ProgID passes, while any third-party name stops
        // Install.
        bool freshPlugins = (auth == "native" || auth == Sys.AuthProg) && (pol == "native" || pol == Sys.PolicyProg);
        if (!freshPlugins)
        {
            // A prefix naming the older product gets a separate message that points to the removal
            // routine; every other name gets the generic refusal.
            if (auth.StartsWith("Gartavo.", StringComparison.OrdinalIgnoreCase))
                throw new GatewayException("The old Gartavo RD Gateway (" + auth + " / " + pol + ") is active. Nothing was changed. Remove it first with Maintenance → Remove old Gartavo gateway (it archives everything for a restore), then run Install again.");
            throw new GatewayException("Another plug-in (" + auth + " / " + pol + ") is active. Nothing was changed; review it first.");
        }

        string backup = Backup();
        // SyncTargets rewrites the policy only when the computer list actually differs.
        if (policyPresent) SyncTargets(s); // computers first, so the new one is usable
        Sys.Call(gw, "SetCertificate", certificate.GetCertHash());
        Sys.Call(gw, "Configure");
        Log("TLS certificate bound to RD Gateway.");

        // Creates the policy folders and an empty file, locks the file to administrators, and only
        // then writes the content. The policy text is never stored under a default ACL.
        if (!policyPresent)
        {
            Sys.ProtectFolder(Sys.Root);
            string ledger = Path.Combine(Sys.Root, "ledger");
            Sys.ProtectFolder(ledger);
            // The using block closes the new handle at once, so SetAccessControl and WriteAllText
            // can open the file.
            using (File.Create(Sys.ConfigPath)) { }
            File.SetAccessControl(Sys.ConfigPath, Sys.AdminOnlyFile());
            File.WriteAllText(Sys.ConfigPath, Sys.ToJson(NewPolicy(s, ledger)), new UTF8Encoding(false));
            // Runs the packaged token tool, because the installed copy is placed only later in the
            // fresh-registration branch.
            if (Sys.Run(PayloadFile("OTCredToken.exe"), "init " + Sys.Quote(Sys.ConfigPath), log, false) != 0)
                throw new GatewayException("Policy initialization failed. No gateway plug-in was registered.");
            Log("Policy created: " + Sys.ConfigPath);
        }

        string authKey = @"SOFTWARE\Classes\CLSID\" + Sys.AuthClsid + @"\InprocServer32";
        string policyKey = @"SOFTWARE\Classes\CLSID\" + Sys.PolicyClsid + @"\InprocServer32";
        bool comRegistered = Sys.KeyExists(authKey);
        bool policyClsidRegistered = Sys.KeyExists(policyKey);
        // Both CLSIDs must be registered, or neither. A half registration stops Install and leaves
        // the backup path in the message for recovery.
        if (comRegistered != policyClsidRegistered)
            throw new GatewayException("Partial COM registration found. Restore the saved registration (" + backup + ") before retrying.");

        if (comRegistered)
        {
            // Re-running Install repairs the policy and bindings but never rebinds the
            // registration away from a DLL this tool did not install.
            foreach (string registered in new[] { authKey, policyKey })
            {
                string full = Path.GetFullPath(Sys.RegDefault(registered) ?? "");
                // The trailing backslash stops a sibling folder that shares the prefix from
                // passing. For a root of C:\P\Root, "C:\P\Root2\OTCredRDGateway.dll" fails the
                // check. GetFullPath first collapses any ".." segments.
                if (!full.StartsWith(Sys.InstalledRoot.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetFileName(full) != "OTCredRDGateway.dll")
                    throw new GatewayException("A plug-in DLL is registered from an unexpected location (" + full + "). Review it first; the old Gartavo gateway must be removed before installing.");
            }
            // Copies the verified DLL into a new versioned folder and points both CLSIDs at it
            // without restarting the gateway.
            UpdatePayload(false);
        }
        else
        {
            // Fresh registration: copy the DLL, register it with regsvr32, record the policy path,
            // add the event source and install the token tool.
            if (!Directory.Exists(Sys.InstalledRoot)) Sys.ProtectFolder(Sys.InstalledRoot);
            string installation = Sys.InstalledRoot;
            // If a DLL is already in the root, the new copy goes into a uniquely named
            // install-<guid> subfolder instead.
            if (File.Exists(Path.Combine(installation, "OTCredRDGateway.dll")))
            {
                // Never replace an existing DLL; install beside it.
                installation = Path.Combine(Sys.InstalledRoot, "install-" + Guid.NewGuid().ToString("N"));
                Sys.ProtectFolder(installation);
            }
            string installed = Path.Combine(installation, "OTCredRDGateway.dll");
            File.Copy(PayloadFile("OTCredRDGateway.dll"), installed);
            if (Sys.Run(Sys.System32("regsvr32.exe"), "/s " + Sys.Quote(installed), log, false) != 0)
                throw new GatewayException("Plug-in registration failed. Backup: " + backup);
            // Stores the policy path as the "ConfigPath" string under the project key. Backup
            // exports this key and Restore handles it.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OTCred\RDGateway")) key.SetValue("ConfigPath", Sys.ConfigPath, RegistryValueKind.String);
            RegisterEventSource(installed);
            File.Copy(PayloadFile("OTCredToken.exe"), Sys.InstalledToken, true);
            Log("Plug-in registered (not active yet): " + installed);
        }
        CopyManager();
        Log("Install / repair completed. Continue with Activate.");
    }

    /// <summary>
    /// Points the event-log source at the DLL's message table. TypesSupported 7 combines the
    /// standard error, warning and information flags (1 | 2 | 4).
    /// </summary>
    private static void RegisterEventSource(string dll)
    {
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Sys.EventSourceKey))
        {
            k.SetValue("EventMessageFile", dll, RegistryValueKind.ExpandString);
            k.SetValue("TypesSupported", 7, RegistryValueKind.DWord);
        }
    }

    private void CopyManager()
    {
        string running = Assembly.GetExecutingAssembly().Location;
        // Copies the running executable to the installed path only when it is not already running
        // from there. The full, case-insensitive path comparison avoids copying a file onto
        // itself.
        if (!string.Equals(Path.GetFullPath(running), Path.GetFullPath(Sys.InstalledManager), StringComparison.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(Sys.InstalledRoot)) Sys.ProtectFolder(Sys.InstalledRoot);
            File.Copy(running, Sys.InstalledManager, true);
        }
    }

    // ------------------------------------------------------------ activation

    public void Activate(GatewaySettings s)
    {
        // Activation order: verify the registered DLLs, take a backup, grant access, start the
        // services, check TLS and the backends, probe HTTPS, then switch the plug-ins. A failed
        // switch is undone from the backup. The task and the settings are saved only after
        // everything has succeeded.
        Sys.AssertAdmin();
        s.Normalize();
        if (!Sys.ServiceExists("TSGateway") || !PolicyExists) throw new GatewayException("Run Install first.");
        Dictionary<string, object> p = ReadPolicy();
        if (!PolicyMatches(p, s)) throw new GatewayException("These settings do not match the installed policy. Use 'Load installed policy' first.");
        foreach (string clsid in new[] { Sys.AuthClsid, Sys.PolicyClsid })
        {
            // The same location rule as in Install, applied to both CLSIDs, followed by a
            // signature check of the DLL actually registered.
            string dllPath = Path.GetFullPath(Sys.RegDefault(@"SOFTWARE\Classes\CLSID\" + clsid + @"\InprocServer32") ?? "");
            if (!dllPath.StartsWith(Sys.InstalledRoot.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(dllPath) != "OTCredRDGateway.dll")
                throw new GatewayException("Unexpected registered plug-in location: " + dllPath);
            Sys.AssertSignedPayload(dllPath);
        }
        // The backup is taken before the first change, so the catch block below can roll back to
        // it.
        string backup = Backup();
        EnsureWorkerAccess();
        Sys.StartService("W3SVC");
        Sys.StartService("TSGateway");
        ManagementObject g = Sys.Gateway();
        if (!Convert.ToBoolean(g["IsConfigured"])) throw new GatewayException("Configure RD Gateway TLS first (Install binds the certificate).");
        // Looks up the certificate that is actually bound, using the gateway's hash text as the
        // thumbprint, instead of the one named in the settings.
        X509Certificate2 bound = Sys.MachineCertificate(Sys.CertHashText(g));
        {
            string certWarning = Sys.AssertGatewayCertificate(bound, s.GatewayFqdn); if (certWarning != null) Log(certWarning);
        }
        // An unreachable computer is only a note; activation fails only when none can be reached.
        var offline = s.Backends.Where(b => !Sys.TcpOpen(b, 3389, 8000)).ToList();
        // Fails only when every backend is unreachable. With an empty Backends list both counts
        // are 0, so this also throws.
        if (offline.Count == s.Backends.Count)
            throw new GatewayException("None of the computers can be reached from this gateway on port 3389: " + string.Join(", ", offline) +
                ". Check the names, the network and that Remote Desktop is on.");
        foreach (string b in offline)
            Log("Note: " + b + " cannot be reached on port 3389 right now. Connections to it fail until it is on and allows Remote Desktop.");
        // Confirm HTTPS reaches the gateway over this host name.
        try
        {
            // Any HTTP response, even an error status, proves that the name, the TLS handshake and
            // the certificate chain worked. Only a WebException without a response, such as a DNS,
            // TLS or timeout failure, stops activation. The probe waits up to 10 seconds.
            HttpWebRequest probe = (HttpWebRequest)WebRequest.Create("https://" + s.GatewayFqdn + "/rpc/rpcproxy.dll");
            probe.Timeout = 10000;
            using (probe.GetResponse()) { }
        }
        catch (WebException ex)
        {
            if (ex.Response == null) throw new GatewayException("HTTPS TLS/name/trust validation of https://" + s.GatewayFqdn + " failed: " + ex.Message);
            ex.Response.Close();
        }
        // Any exception while switching or verifying triggers Restore without the certificate, and
        // then the original exception is rethrown. If Restore itself throws, that exception is the
        // one the caller sees.
        try
        {
            Sys.Call(g, "SetAuthenticationPlugin", Sys.AuthProg);
            Sys.Call(g, "SetAuthorizationPlugin", Sys.PolicyProg);
            Sys.Call(g, "RecycleRpcApplicationPools");
            ManagementObject refreshed = Sys.Gateway();
            if (Sys.Prop(refreshed, "AuthenticationPluginName") != Sys.AuthProg || Sys.Prop(refreshed, "AuthorizationPluginName") != Sys.PolicyProg)
                throw new GatewayException("Plug-in activation verification failed.");
        }
        catch
        {
            Log("Activation failed; restoring the previous gateway selections.");
            Restore(backup, false);
            throw;
        }
        // The restart, the scheduled task and saving the settings happen only after the new
        // plug-ins have been verified.
        Sys.RestartService("TSGateway");
        InstallMaintenanceTask();
        s.Save();
        Log("Plug-in active: OTCred.RDG.Auth / OTCred.RDG.Policy. TSGateway restarted. Test with mstsc and an RDP file. Windows was not restarted.");
    }

    public void EnsureWorkerAccess()
    {
        // Does nothing until both the policy and the gateway service exist. RunToken, Activate and
        // SetComputers call it after their changes.
        if (!PolicyExists || !Sys.ServiceExists("TSGateway")) return;
        List<string> workers = WorkerIdentities();
        // Registry read access is granted only on project keys that currently exist.
        foreach (string key in Sys.ProjectKeys.Where(Sys.KeyExists))
            Sys.GrantRegistryRead(key, workers);
        string ledger = Sys.Str(ReadPolicy(), "ledger");
        string dllPath = Sys.RegDefault(@"SOFTWARE\Classes\CLSID\" + Sys.AuthClsid + @"\InprocServer32");
        foreach (string worker in workers)
        {
            // Per worker: read on the policy, modify on the ledger, and read-and-execute on the
            // install root and on the folder of the registered DLL, which may be a versioned
            // subfolder.
            Sys.GrantFile(Sys.ConfigPath, worker, FileSystemRights.Read, false);
            if (Directory.Exists(ledger)) Sys.GrantFile(ledger, worker, FileSystemRights.Modify, true);
            if (Directory.Exists(Sys.InstalledRoot)) Sys.GrantFile(Sys.InstalledRoot, worker, FileSystemRights.ReadAndExecute, true);
            if (dllPath != null && File.Exists(dllPath)) Sys.GrantFile(Path.GetDirectoryName(dllPath), worker, FileSystemRights.ReadAndExecute, true);
        }
        Log("RD Gateway service access checked for: " + string.Join(", ", workers));
    }

    // ------------------------------------------------------------ reset policy

    public void Reset(GatewaySettings s)
    {
        // Builds a new policy from the installed one. The identity, targets, clients and
        // redirections come from the settings; the keys are emptied and all permanent profiles are
        // dropped. Other fields, such as the ledger path and the limits, are kept. The new policy
        // is initialized in a temporary admin-only file, which then replaces the installed file.
        Sys.AssertAdmin();
        s.Normalize();
        s.RequireCertificate();
        Dictionary<string, object> p = ReadPolicy();
        X509Certificate2 certificate = Sys.MachineCertificate(s.CertificateThumbprint);
        // Needs a private key and a certificate that has not yet expired.
        if (!certificate.HasPrivateKey || certificate.NotAfter <= DateTime.Now) throw new GatewayException("Certificate/private key is not usable.");
        Backup();
        p["gateway"] = s.GatewayFqdn; p["users"] = new[] { s.AuthorizedUser }; p["targets"] = s.Backends.ToArray(); p["clients"] = s.ClientIPs.ToArray();
        p["restrictClientIP"] = s.RestrictClientIP;
        p["redirections"] = s.Redirections.ToDictionary(x => x.Key, x => (object)x.Value);
        p["keys"] = new Dictionary<string, object>(); // newly generated key list
        p["activeKey"] = "initialize-with-OTCredToken";
        // Revoke every permanent profile; their RDP files stop working
        p["permanentProfiles"] = new Dictionary<string, object>();
        string pending = Path.Combine(Sys.Root, "reset-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            using (File.Create(pending)) { }
            File.SetAccessControl(pending, Sys.AdminOnlyFile());
            File.WriteAllText(pending, Sys.ToJson(p), new UTF8Encoding(false));
            // Because init runs on the temporary file, a failure leaves both the installed policy
            // and the certificate binding untouched.
            if (Sys.Run(Token, "init " + Sys.Quote(pending), log, false) != 0) throw new GatewayException("New key generation failed. The installed configuration is unchanged.");
            ManagementObject g = Sys.Gateway();
            Sys.Call(g, "SetCertificate", certificate.GetCertHash()); Sys.Call(g, "Configure");
            // Copies the installed file's access rules onto the new file, so the worker grants
            // survive the swap.
            File.SetAccessControl(pending, File.GetAccessControl(Sys.ConfigPath));
            // File.Replace moves the temporary file over the installed one. The finally block
            // therefore deletes it only when an earlier step failed.
            File.Replace(pending, Sys.ConfigPath, null);
        }
        finally { if (File.Exists(pending)) File.Delete(pending); }
        Log("Policy reset with new signing keys. Every previous RDP file is now invalid.");
        // Activate re-checks everything against the new policy. It matches the settings because
        // those fields were just written and init created the keys.
        Activate(s);
    }

    // ------------------------------------------------------------ payload update

    public void UpdatePayload(bool restart)
    {
        Sys.AssertAdmin();
        if (!PolicyExists) throw new GatewayException("No installed gateway policy. Use Install.");
        VerifyPayload();
        string backup = Backup();
        string installation = Path.Combine(Sys.InstalledRoot, "v" + FileVersion(PayloadFile("OTCredRDGateway.dll")) + "-" + Sys.Stamp());
        Sys.ProtectFolder(installation);
        string installed = Path.Combine(installation, "OTCredRDGateway.dll");
        File.Copy(PayloadFile("OTCredRDGateway.dll"), installed);
        // Workers get access to the new folder before the CLSIDs are pointed at it.
        foreach (string worker in WorkerIdentities()) Sys.GrantFile(installation, worker, FileSystemRights.ReadAndExecute, true);
        // Keep the previous token tool in the backup.
        if (File.Exists(Sys.InstalledToken)) File.Copy(Sys.InstalledToken, Path.Combine(backup, "previous-OTCredToken.exe"), true);
        File.Copy(PayloadFile("OTCredToken.exe"), Sys.InstalledToken, true);
        foreach (string clsid in new[] { Sys.AuthClsid, Sys.PolicyClsid })
        {
            string clsidKey = @"SOFTWARE\Classes\CLSID\" + clsid + @"\InprocServer32";
            // Both CLSIDs must already be registered. If the first exists and the second does not,
            // the first has already been repointed when this throws.
            if (!Sys.KeyExists(clsidKey)) throw new GatewayException("Expected COM registration missing.");
            // Rewrites only the InprocServer32 default value. The rest of the COM registration
            // made by regsvr32 stays as it is.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(clsidKey, true)) key.SetValue(null, installed, RegistryValueKind.String);
        }
        RegisterEventSource(installed);
        CopyManager();
        Log("Plug-in " + FileVersion(installed) + " installed: " + installed);
        // Without a restart, the repointed registration and the new DLL take effect only when the
        // gateway loads the plug-in again.
        if (restart)
        {
            Sys.Call(Sys.Gateway(), "RecycleRpcApplicationPools");
            Sys.RestartService("TSGateway");
            Log("TSGateway restarted. Policy, keys and RDP files are unchanged.");
        }
    }

    private static string FileVersion(string path)
    {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        return info.FileMajorPart + "." + info.FileMinorPart + "." + info.FileBuildPart + "." + info.FilePrivatePart;
    }

    // ------------------------------------------------------------ redirections

    public void ApplyRedirections(GatewaySettings s)
    {
        // Replaces only the "redirections" map; keys, profiles, users and client rules stay as
        // they are.
        Sys.AssertAdmin();
        Dictionary<string, object> p = ReadPolicy();
        Backup();
        p["redirections"] = s.Redirections.ToDictionary(x => x.Key, x => (object)x.Value);
        Sys.WritePolicy(p);
        Log("Device options saved. Keys, profiles, users and IP policy unchanged. Reconnect mstsc for new permissions.");
        // The indexer throws KeyNotFoundException if the settings lack "clipboard" or "drives".
        if (s.Redirections["clipboard"] && !s.Redirections["drives"])
            Log("Text clipboard is allowed; file copy through the clipboard can be blocked while drive redirection is off.");
    }

    public void ChangeGatewayName(string name)
    {
        Sys.AssertAdmin();
        // Accepts 1 to 180 letters, digits, dots or hyphens, for example "rdg.example.net".
        if (!Regex.IsMatch(name, "^[a-zA-Z0-9.-]{1,180}$")) throw new GatewayException("Invalid gateway name.");
        Dictionary<string, object> p = ReadPolicy();
        Backup();
        string old = Sys.Str(p, "gateway");
        p["gateway"] = name;
        // The signing keys are kept, but every permanent profile is removed.
        p["permanentProfiles"] = new Dictionary<string, object>(); // they target the old name
        Sys.WritePolicy(p);
        Log("Gateway name " + old + " -> " + name + ". Permanent RDP profiles were cleared; issue new RDP files. Signing keys kept.");
    }

    private void SyncTargets(GatewaySettings s)
    {
        // A null or empty list leaves the targets unchanged.
        if (s.Backends == null || s.Backends.Count == 0) return;
        Dictionary<string, object> p = ReadPolicy();
        List<string> current = Sys.List(p, "targets");
        // Skips the write when the counts are equal and every current target appears in the new
        // list, ignoring case. For example, [pc1, PC2] against [PC1, pc2] writes nothing.
        if (current.Count == s.Backends.Count && current.All(c => s.Backends.Contains(c, StringComparer.OrdinalIgnoreCase))) return;
        p["targets"] = s.Backends.ToArray();
        Sys.WritePolicy(p);
        Log("Computers people may connect to: " + string.Join(", ", s.Backends) + ".");
    }

    // Adding, removing or renaming a computer only changes the policy's target list.
    public void SetComputers(List<string> computers)
    {
        Sys.AssertAdmin();
        // Trims each name, drops blank ones and removes case-insensitive duplicates before
        // validating. For example, [" pc1", "PC1", ""] becomes ["pc1"].
        List<string> list = computers.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0) throw new GatewayException("Add at least one computer.");
        foreach (string c in list)
            if (!Regex.IsMatch(c, "^[a-zA-Z0-9.-]{1,180}$")) throw new GatewayException("\"" + c + "\" is not a valid computer name.");
        Backup();
        // A settings object carrying only Backends is enough here, because SyncTargets reads
        // nothing else.
        SyncTargets(new GatewaySettings { Backends = list });
        EnsureWorkerAccess(); // a computer added later must be readable
        foreach (string c in list) Log(c + ": " + (Sys.TcpOpen(c, 3389, 5000) ? "reachable" : "not reachable on port 3389 right now"));
    }

    // ------------------------------------------------------------ RDP file

    public static List<string> LocalAddresses()
    {
        // Returns IPv4 addresses of interfaces that are up and not loopback. Link-local
        // 169.254.x.x addresses are left out.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.ToString().StartsWith("169.254."))
            .Select(a => a.ToString()).Distinct().ToList();
    }

    public void GenerateRdp(GatewaySettings s, string output, bool permanent)
    {
        GenerateRdp(s, output, permanent, false, null);
    }

    public void GenerateRdp(GatewaySettings s, string output, bool permanent, bool sign)
    {
        GenerateRdp(s, output, permanent, sign, null);
    }

    /// <summary>
    /// The file must not exist yet, so each call writes a separate credential. The user and backend
    /// are taken from the installed policy, and the settings' device options are saved to the
    /// policy first if they differ. The token tool writes the file. A permanent profile is then
    /// labeled, the current user gets read access, and the file is signed if asked.
    /// </summary>
    public void GenerateRdp(GatewaySettings s, string output, bool permanent, bool sign, string label)
    {
        Sys.AssertAdmin();
        if (!File.Exists(Sys.InstalledToken)) throw new GatewayException("Install the gateway first.");
        output = Path.GetFullPath(output);
        if (File.Exists(output)) throw new GatewayException("The RDP file already exists. Choose a new name for a separate credential.");
        Dictionary<string, object> policy = ReadPolicy();
        List<string> users = Sys.List(policy, "users"), targets = Sys.List(policy, "targets");
        if (users.Count == 0 || targets.Count == 0) throw new GatewayException("The installed policy has no gateway user or backend.");
        // Settings and the installed policy may differ; use the installed, enforced values.
        string user = users.FirstOrDefault(u => string.Equals(u, (s.AuthorizedUser ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? users[0];
        string backend = targets.FirstOrDefault(t => string.Equals(t, (s.Backend ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? targets[0];
        if (!string.Equals(user, s.AuthorizedUser, StringComparison.OrdinalIgnoreCase) || !string.Equals(backend, s.Backend, StringComparison.OrdinalIgnoreCase))
            Log("Using the installed policy: gateway user " + user + ", backend " + backend + " (the Settings page shows " + s.AuthorizedUser + " / " + s.Backend + ").");
        // Save the device options the Settings page holds before issuing, when they differ from the policy.
        if (s.Redirections != null && s.Redirections.Count > 0)
        {
            Dictionary<string, object> current = Sys.Obj(policy, "redirections");
            Dictionary<string, bool> defaults = GatewaySettings.DefaultRedirections();
            // Compares effective values on both sides. A policy value counts only if it is a bool,
            // a missing settings value counts as the default, and any difference triggers a backup
            // and a write.
            bool changed = GatewaySettings.RedirectionNames.Any(n => (current.ContainsKey(n) && current[n] is bool ? (bool)current[n] : defaults[n]) !=
                (s.Redirections.ContainsKey(n) ? s.Redirections[n] : defaults[n]));
            if (changed)
            {
                Backup();
                // Writes every name in RedirectionNames, so the policy afterwards holds a complete
                // map.
                policy["redirections"] = GatewaySettings.RedirectionNames.ToDictionary(n => n, n => (object)(s.Redirections.ContainsKey(n) ? s.Redirections[n] : defaults[n]));
                Sys.WritePolicy(policy);
                Log("Device options from the Settings page saved to the gateway policy: " +
                    string.Join(", ", GatewaySettings.RedirectionNames.Where(n => (bool)((Dictionary<string, object>)policy["redirections"])[n])) + ".");
            }
        }
        // Users must be stored as DOMAIN\name, because both parts[0] and parts[1] are passed to
        // the tool.
        string[] parts = user.Split('\\');
        string kind = permanent ? "permanent " : "rdp ";
        // Arguments in order: verb ("permanent" or "rdp"), policy path, domain, user, backend, a
        // literal "*", then --protected-file with the output path.
        string arguments = kind + Sys.Quote(Sys.ConfigPath) + " " + Sys.Quote(parts[0]) + " " + Sys.Quote(parts[1]) + " " + Sys.Quote(backend) + " \"*\" --protected-file " + Sys.Quote(output);
        List<string> tokenOutput = new List<string>();
        RunToken(arguments, "RDP file issuance failed. Check the gateway user and backend against the installed policy.", tokenOutput);
        // Name permanent RDP profiles so the Maintenance list says what each one is for.
        Match created = tokenOutput.Select(l => Regex.Match(l, "Permanent profile created: ([0-9a-f]{32})")).FirstOrDefault(m => m.Success);
        if (created != null)
        {
            // Reads the policy again, because the tool has just added the profile. Without a
            // label, the output file name minus its extension is used; for example
            // "sales-laptop.rdp" gives "sales-laptop".
            Dictionary<string, object> updated = ReadPolicy();
            Dictionary<string, object> profiles = Sys.Obj(updated, "permanentProfiles");
            if (profiles.ContainsKey(created.Groups[1].Value))
            {
                Dictionary<string, object> item = (Dictionary<string, object>)profiles[created.Groups[1].Value];
                item["label"] = string.IsNullOrWhiteSpace(label) ? Path.GetFileNameWithoutExtension(output) : label.Trim();
                item["created"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                Sys.WritePolicy(updated);
            }
        }
        Sys.GrantFile(output, Sys.CurrentUser(), FileSystemRights.Read, false);
        if (sign)
        {
            // A null thumbprint means the gateway's bound certificate is used. A signing failure
            // is only logged as a warning; the unsigned file is kept.
            try { SignRdp(null, output); }
            catch (GatewayException signEx) { Log("WARNING: the RDP file works but is not signed (" + signEx.Message + "). mstsc will show \"Unknown publisher\"; users can tick \"Don't ask me again\"."); }
        }
        Log("RDP file created: " + output + (permanent ? " (reusable until revoked)" : " (open within 3 minutes)") + ". It is a credential: transfer it securely.");
    }

    // Rewrites only the device redirection properties; every other line is kept.
    // An existing signature is stripped, and a signed file is signed again afterwards.
    public void UpdateRdpOptions(GatewaySettings s, string path)
    {
        // Only an existing file with the .rdp extension is accepted. A signature is detected at
        // the start of any line and removed before editing, because the file changes.
        if (!File.Exists(path) || !path.EndsWith(".rdp", StringComparison.OrdinalIgnoreCase)) throw new GatewayException("Select an existing .rdp file.");
        string text = File.ReadAllText(path);
        bool wasSigned = Regex.IsMatch(text, "(?m)^signature:s:");
        if (wasSigned) text = StripSignature(text);
        string[] names = { "redirectclipboard", "redirectprinters", "redirectcomports", "redirectsmartcards", "redirectwebauthn", "audiocapturemode", "audiomode", "drivestoredirect", "devicestoredirect", "redirectdrives" };
        // Removes every line for the listed properties, and blank lines. "redirectdrives" is
        // removed but not written back; drive redirection is expressed only through
        // drivestoredirect.
        List<string> lines = Regex.Split(text, "\r?\n").Where(l => l != "" && !names.Any(n => l.StartsWith(n + ":", StringComparison.OrdinalIgnoreCase))).ToList();
        Dictionary<string, bool> r = s.Redirections;
        // Each value in the settings must exist, or the indexer throws.
        lines.Add("redirectclipboard:i:" + (r["clipboard"] ? 1 : 0));
        lines.Add("redirectprinters:i:" + (r["printers"] ? 1 : 0));
        lines.Add("redirectcomports:i:" + (r["ports"] ? 1 : 0));
        lines.Add("redirectsmartcards:i:" + (r["smartcards"] ? 1 : 0));
        lines.Add("redirectwebauthn:i:" + (r["webAuthn"] ? 1 : 0));
        lines.Add("audiocapturemode:i:" + (r["audioCapture"] ? 1 : 0));
        // The values are inverted here: allowed playback writes 0, disallowed playback writes 2.
        lines.Add("audiomode:i:" + (r["audioPlayback"] ? 0 : 2));
        // Drive and device choices are written as "*" for all, or as an empty string for none.
        lines.Add("drivestoredirect:s:" + (r["drives"] ? "*" : ""));
        lines.Add("devicestoredirect:s:" + (r["pnp"] ? "*" : ""));
        Sys.ReplaceKeepAcl(path, string.Join("\r\n", lines) + "\r\n", Encoding.Unicode);
        Log("RDP device options updated; the gateway credential is unchanged.");
        // The file is signed again only if it was signed before.
        if (wasSigned) SignRdp(null, path);
    }

    public List<string[]> Profiles()
    {
        List<string[]> result = new List<string[]>();
        if (!PolicyExists) return result;
        foreach (KeyValuePair<string, object> kv in Sys.Obj(ReadPolicy(), "permanentProfiles"))
        {
            Dictionary<string, object> p = (Dictionary<string, object>)kv.Value;
            // Lists enabled profiles only, as [label, target, created, id]; an empty label shows
            // as "(no name)".
            if (Sys.Bool(p, "enabled", false)) result.Add(new[] { Sys.Str(p, "label") != "" ? Sys.Str(p, "label") : "(no name)", Sys.Str(p, "target"), Sys.Str(p, "created"), kv.Key });
        }
        return result;
    }

    // Revokes each ID separately and reports how far it got when one is refused.
    public void Revoke(IList<string> ids)
    {
        // Revokes IDs one at a time in list order. The first GatewayException is wrapped with the
        // progress, and earlier revocations stay in effect. For example, with three IDs and a
        // failure on the second, the message begins "1 of 3 revoked; stopped at <id>". Other
        // exception types pass through unwrapped.
        int done = 0;
        foreach (string id in ids)
        {
            try { Revoke(id); done++; }
            catch (GatewayException ex) { throw new GatewayException(done + " of " + ids.Count + " revoked; stopped at " + id + ": " + ex.Message); }
        }
        if (ids.Count > 1) Log(done + " RDP files revoked.");
    }

    public void Revoke(string id)
    {
        Sys.AssertAdmin();
        // An ID must be exactly 32 lowercase hex characters, the same shape GenerateRdp reads from
        // the tool's output. This also keeps the unquoted ID a single argument.
        if (!Regex.IsMatch(id ?? "", "^[0-9a-f]{32}$")) throw new GatewayException("Profile ID must be 32 lowercase hex characters.");
        RunToken("revoke " + Sys.Quote(Sys.ConfigPath) + " " + id, "Revocation failed.");
        Log("Permanent RDP profile " + id + " revoked. Its RDP file no longer connects.");
    }

    // ------------------------------------------------------------ RDP signing

    // Signs an RDP file with a machine certificate (by default the gateway's TLS certificate).
    public void SignRdp(string thumbprint, string path)
    {
        // Without an explicit thumbprint, the gateway's bound certificate is used. The certificate
        // needs a private key and must be valid now, and its EKUs are checked. The file is signed,
        // the result is verified in memory, and only then is the file replaced. Crypto errors are
        // turned into a GatewayException.
        if (string.IsNullOrEmpty(thumbprint)) thumbprint = Sys.CertHashText(Sys.Gateway());
        if (string.IsNullOrEmpty(thumbprint)) throw new GatewayException("No TLS certificate is bound to RD Gateway; install the gateway first.");
        X509Certificate2 certificate = Sys.MachineCertificate(thumbprint);
        if (!certificate.HasPrivateKey || certificate.NotAfter <= DateTime.Now || certificate.NotBefore > DateTime.Now)
            throw new GatewayException("The signing certificate needs a private key and must be valid now.");
        var ekus = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().SelectMany(e => e.EnhancedKeyUsages.Cast<Oid>().Select(o => o.Value)).ToList();
        // A certificate with no EKU extension passes. With EKUs listed, it needs the Server
        // Authentication or Code Signing usage named in the message.
        if (ekus.Count > 0 && !ekus.Contains("1.3.6.1.5.5.7.3.1") && !ekus.Contains("1.3.6.1.5.5.7.3.3"))
            throw new GatewayException("The certificate must allow Server Authentication or Code Signing.");
        string signed;
        try
        {
            signed = RdpSigner.Sign(File.ReadAllText(path), certificate);
            RdpSigner.Verify(signed);
        }
        catch (CryptographicException ex)
        {
            throw new GatewayException("Signing with " + certificate.Subject + " failed: " + ex.Message +
                " Check that the certificate's private key is available on this computer.");
        }
        // The file is rewritten as UTF-16 through ReplaceKeepAcl, which is also used by
        // UpdateRdpOptions.
        Sys.ReplaceKeepAcl(path, signed, Encoding.Unicode);
        Log("RDP file signed. mstsc shows the publisher as " + certificate.GetNameInfo(X509NameType.SimpleName, false) + ".");
    }

    private static string StripSignature(string text)
    {
        // Splits the text with RdpSigner.LogicalLines and drops the signscope and signature lines.
        // The rest is joined with CRLF and ends with a CRLF.
        return string.Join("\r\n", RdpSigner.LogicalLines(text).Where(l => !l.StartsWith("signscope:", StringComparison.OrdinalIgnoreCase) && !l.StartsWith("signature:", StringComparison.OrdinalIgnoreCase))) + "\r\n";
    }

    // ------------------------------------------------------------ maintenance tasks

    public static bool TaskExists()
    {
        // The job counts as present exactly when schtasks /Query exits with 0.
        return Sys.Run(Sys.System32("schtasks.exe"), "/Query /TN " + Sys.Quote(TaskName), null, true) == 0;
    }

    public void InstallMaintenanceTask()
    {
        // Makes sure the manager exists at its installed path before the job points at it.
        if (!File.Exists(Sys.InstalledManager)) CopyManager();
        // The escaped quotes keep the path as one token inside /TR, even when it contains spaces,
        // followed by the --maintenance switch.
        string action = "\\\"" + Sys.InstalledManager + "\\\" --maintenance";
        if (Sys.Run(Sys.System32("schtasks.exe"), "/Create /F /TN " + Sys.Quote(TaskName) + " /SC DAILY /ST 03:30 /RU SYSTEM /RL HIGHEST /TR \"" + action + "\"", log, true) != 0)
            throw new GatewayException("Could not schedule the maintenance task.");
        Log("Daily maintenance scheduled (03:30, SYSTEM): removes expired session records and renews the signing key before it expires.");
    }

    public void Maintenance()
    {
        // Prunes the ledger first, then reads the policy again to check the active key's expiry.
        Sys.AssertAdmin();
        if (!PolicyExists) { Log("No gateway policy; nothing to do."); return; }
        RunToken("prune " + Sys.Quote(Sys.ConfigPath), "Ledger clean-up failed.");
        // Renew the active signing key when fewer than 30 days are left.
        Dictionary<string, object> policy = ReadPolicy();
        Dictionary<string, object> keys = Sys.Obj(policy, "keys");
        string active = Sys.Str(policy, "activeKey");
        // An uninitialized policy fails here, because its activeKey is the placeholder and not an
        // entry of "keys".
        if (!keys.ContainsKey(active)) throw new GatewayException("Active signing key missing from the policy.");
        Dictionary<string, object> data = (Dictionary<string, object>)keys[active];
        long notAfter = Convert.ToInt64(data["notAfter"]);
        // notAfter is compared in Unix seconds and the difference is divided into whole days,
        // dropping any fraction. For example, 2,500,000 seconds left gives 28, so the key is
        // renewed; 2,600,000 gives 30, so it is not. An expired key gives a negative number and is
        // renewed.
        long left = (notAfter - (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds) / 86400;
        if (left < 30) { RunToken("rotate " + Sys.Quote(Sys.ConfigPath), "Signing key renewal failed."); Log("Signing key renewed (" + left + " days were left). Permanent RDP files are unaffected."); }
        else Log("Signing key valid for " + left + " more days; no renewal needed.");
    }

    public void RotateKey()
    {
        Sys.AssertAdmin();
        // Renews the key unconditionally, regardless of how long the current key has left.
        RunToken("rotate " + Sys.Quote(Sys.ConfigPath), "Signing key renewal failed.");
        Log("Signing key renewed. Short-lived RDP files issued before stay valid until they expire.");
    }

    // ------------------------------------------------------------ certificate binding

    public string ImportPfx(string path, string password)
    {
        Sys.AssertAdmin();
        X509Certificate2Collection collection = new X509Certificate2Collection();
        // MachineKeySet together with PersistKeySet stores the private key in the machine key
        // store, so it remains usable after this process exits.
        collection.Import(path, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
        // The first certificate that carries a private key is taken as the leaf.
        X509Certificate2 leaf = collection.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey);
        if (leaf == null) throw new GatewayException("The PFX contains no certificate with a private key.");
        AddToStores(collection, leaf.Thumbprint);
        Log("Imported " + leaf.Subject + " (" + leaf.Thumbprint + "), expires " + leaf.NotAfter.ToString("yyyy-MM-dd") + ".");
        return leaf.Thumbprint;
    }

    private static void AddToStores(X509Certificate2Collection collection, string leafThumbprint)
    {
        // The leaf goes into LocalMachine\My. Other certificates go into the intermediate store,
        // except self-signed ones, so no root is added to a root store.
        X509Store my = new X509Store(StoreName.My, StoreLocation.LocalMachine), ca = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
        my.Open(OpenFlags.ReadWrite); ca.Open(OpenFlags.ReadWrite);
        try
        {
            foreach (X509Certificate2 entry in collection)
            {
                // Self-signed is judged by comparing the subject and issuer strings.
                if (entry.Thumbprint == leafThumbprint) my.Add(entry);
                else if (entry.Subject != entry.Issuer) ca.Add(entry);
            }
        }
        finally { my.Close(); ca.Close(); }
    }

    public string ImportPem(string certificatePath, string keyPath, string chainPath)
    {
        Sys.AssertAdmin();
        foreach (string input in new[] { certificatePath, keyPath, chainPath })
            if (!string.IsNullOrEmpty(input) && new FileInfo(input).Length > 4L * 1024 * 1024) throw new GatewayException("PEM input exceeds 4 MiB.");
        string certificateText = File.ReadAllText(certificatePath);
        // The first certificate is the leaf; an optional chain file follows it.
        if (!string.IsNullOrEmpty(chainPath)) certificateText += "\n" + File.ReadAllText(chainPath);
        // Without a separate key file, the key is read from the certificate file, which then has
        // to contain both.
        string keyText = File.ReadAllText(string.IsNullOrEmpty(keyPath) ? certificatePath : keyPath);
        var certificates = PemBundle.Build(certificateText, keyText);
        var leaf = certificates[0];
        byte[] pfx = null;
        byte[] passwordBytes = new byte[32];
        try
        {
            // The validity period and the chain are checked before any store is touched.
            if (leaf.NotBefore > DateTime.Now || leaf.NotAfter <= DateTime.Now) throw new GatewayException("The certificate is outside its validity period.");
            // Validate the chain before changing machine stores.
            string note = Sys.ValidateServerChain(leaf, certificates.Cast<X509Certificate2>().Skip(1),
                "Nothing was imported; roots are never trusted automatically. Certificate chain validation failed: ");
            if (note != null) Log(note);
            // The random 32-byte password encodes to 44 Base64 characters. It protects the PFX
            // only for the export and re-import round trip that moves the key into the machine key
            // store.
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(passwordBytes);
            string temporaryPassword = Convert.ToBase64String(passwordBytes);
            pfx = certificates.Export(X509ContentType.Pfx, temporaryPassword);
            X509Certificate2Collection imported = new X509Certificate2Collection();
            imported.Import(pfx, temporaryPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            AddToStores(imported, leaf.Thumbprint);
            Log("PEM imported: " + leaf.Subject + " (" + leaf.Thumbprint + "), expires " + leaf.NotAfter.ToString("yyyy-MM-dd") + ". Gateway bindings are unchanged until you install.");
            return leaf.Thumbprint;
        }
        finally
        {
            // The password bytes and the PFX buffer are zeroed and the parsed certificates
            // disposed, whether the import succeeded or not.
            Array.Clear(passwordBytes, 0, passwordBytes.Length);
            if (pfx != null) Array.Clear(pfx, 0, pfx.Length);
            foreach (var c in certificates) c.Dispose();
        }
    }

    public void ExportPublic(string thumbprint, string path)
    {
        X509Certificate2 c = Sys.MachineCertificate(thumbprint);
        // X509ContentType.Cert exports only the DER-encoded public certificate.
        File.WriteAllBytes(path, c.Export(X509ContentType.Cert));
        Log("Public certificate exported: " + path + " (thumbprint " + c.Thumbprint + "). Never copy the private key to clients.");
    }

    // Binds a certificate to the RDP listener after granting NETWORK SERVICE read access to its CNG key.
    public void BindListenerCertificate(string thumbprint)
    {
        Sys.AssertAdmin();
        X509Certificate2 certificate = Sys.MachineCertificate(thumbprint);
        if (!certificate.HasPrivateKey || certificate.NotAfter <= DateTime.Now) throw new GatewayException("Certificate/private key missing or expired.");
        // Only CNG RSA keys have a key file name this method can locate. Any other key type yields
        // null and stops here.
        RSACng cng = certificate.GetRSAPrivateKey() as RSACng;
        if (cng == null) throw new GatewayException("Only CNG RSA keys are supported here; grant NETWORK SERVICE read on the key in certlm.msc and bind manually.");
        // The CNG machine key file is found by the key's UniqueName under ProgramData.
        string keyFile = Path.Combine(Sys.ProgramData, @"Microsoft\Crypto\Keys", cng.Key.UniqueName);
        if (!File.Exists(keyFile)) throw new GatewayException("Private key file not found.");
        Sys.GrantFile(keyFile, @"NT AUTHORITY\NETWORK SERVICE", FileSystemRights.Read, false);
        ManagementObject listener = Sys.RdpListener();
        string old = Sys.Prop(listener, "SSLCertificateSHA1Hash");
        listener["SSLCertificateSHA1Hash"] = certificate.Thumbprint;
        listener.Put();
        // Reads the value back from a fresh WMI object, so a Put that did not persist is caught.
        if (!string.Equals(Sys.Prop(Sys.RdpListener(), "SSLCertificateSHA1Hash"), certificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
            throw new GatewayException("RDP certificate binding read-back failed.");
        Log("RDP listener certificate: " + old + " -> " + certificate.Thumbprint + ". New connections use it.");
    }

    public void TrustCertificateForUser(string path, string expectedThumbprint)
    {
        X509Certificate2 certificate = new X509Certificate2(path);
        // Spaces are removed from the expected thumbprint before comparing, so a pasted "AB CD
        // ..." still matches.
        if (!string.Equals(certificate.Thumbprint, (expectedThumbprint ?? "").Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
            throw new GatewayException("Thumbprint mismatch. Nothing imported.");
        if (certificate.Subject != certificate.Issuer) throw new GatewayException("This is only for a self-signed lab certificate. For CA certificates install the CA chain.");
        // Adds the certificate to the current user's root store only, not to the machine store.
        X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        try { store.Add(certificate); } finally { store.Close(); }
        Log("Trusted for this Windows user: " + certificate.Subject + " (" + certificate.Thumbprint + ").");
    }

    // ------------------------------------------------------------ old Gartavo gateway removal

    public static bool GartavoGatewayPresent()
    {
        // Detects the older plug-in by either of its registry keys, or by the registered DLL path
        // containing a specific folder segment.
        string regDll = Sys.RegDefault(@"SOFTWARE\Classes\CLSID\" + Sys.AuthClsid + @"\InprocServer32") ?? "";
        return Sys.KeyExists(@"SOFTWARE\Classes\Gartavo.RDG.Auth") || Sys.KeyExists(@"SOFTWARE\Gartavo") || regDll.IndexOf(@"\Orvix\", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // Switches to the native plug-ins first, then archives (registry, tasks and both
    // folders) so the old version can be restored by hand, deregisters and deletes.
    public string RemoveGartavoGateway()
    {
        // Refuses unless the old plug-in is present and each gateway slot is "native" or the old
        // plug-in. The archive is written before any change: the plug-in selection, registry
        // exports and task XML. Only then is the gateway switched to native, the old DLL
        // deregistered, and the keys, tasks and folders deleted.
        Sys.AssertAdmin();
        if (!GartavoGatewayPresent()) throw new GatewayException("No old Gartavo RD Gateway found on this computer.");
        ManagementObject gw = Sys.Gateway();
        string oldAuthentication = Sys.Prop(gw, "AuthenticationPluginName"), oldAuthorization = Sys.Prop(gw, "AuthorizationPluginName");
        if ((oldAuthentication != "native" && oldAuthentication != "Gartavo.RDG.Auth") ||
            (oldAuthorization != "native" && oldAuthorization != "Gartavo.RDG.Policy"))
            throw new GatewayException("Unexpected plug-in selection (" + oldAuthentication + " / " + oldAuthorization + "). Nothing was changed.");
        string archive = Path.Combine(Sys.ProgramData, @"OTCred\Archive", "Gartavo-RDGateway-" + Sys.Stamp());
        Sys.ProtectFolder(Path.GetDirectoryName(archive));
        Sys.ProtectFolder(archive);
        File.WriteAllText(Path.Combine(archive, "gateway-selection.json"),
            Sys.ToJson(new Dictionary<string, object> { { "Computer", Environment.MachineName }, { "Time", DateTime.UtcNow.ToString("o") }, { "AuthenticationPluginName", oldAuthentication }, { "AuthorizationPluginName", oldAuthorization }, { "CertHash", Sys.CertHashText(gw) } }));
        // The list includes the whole CLSID keys for both plug-in class IDs, plus any event-log
        // source whose name starts with the old prefix.
        List<string> keys = new List<string> { @"SOFTWARE\Classes\CLSID\" + Sys.AuthClsid, @"SOFTWARE\Classes\CLSID\" + Sys.PolicyClsid, @"SOFTWARE\Classes\Gartavo.RDG.Auth", @"SOFTWARE\Classes\Gartavo.RDG.Policy", @"SOFTWARE\Microsoft\Terminal Server Gateway\Authentication plug-ins\Gartavo.RDG.Auth", @"SOFTWARE\Microsoft\Terminal Server Gateway\Authorization plug-ins\Gartavo.RDG.Policy", @"SOFTWARE\Gartavo" };
        using (RegistryKey logs = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\EventLog\Application"))
            if (logs != null) keys.AddRange(logs.GetSubKeyNames().Where(n => n.StartsWith("Gartavo", StringComparison.OrdinalIgnoreCase)).Select(n => @"SYSTEM\CurrentControlSet\Services\EventLog\Application\" + n));
        int counter = 0;
        foreach (string key in keys)
        {
            // The counter advances for every key, so the numbers follow list positions. A missing
            // third key simply leaves registry-02 absent.
            if (Sys.KeyExists(key)) { Sys.RegExport(key, Path.Combine(archive, "registry-" + counter.ToString("D2") + ".reg")); Log("Archived HKLM\\" + key); }
            counter++;
        }
        List<string[]> oldTasks = GartavoTasks();
        // Characters other than letters, digits, "_", "." and "-" become "_". For example, "Old
        // Task #1" is saved as "task-Old_Task__1.xml".
        foreach (string[] task in oldTasks) { File.WriteAllText(Path.Combine(archive, "task-" + Regex.Replace(task[1], @"[^\w.-]", "_") + ".xml"), task[2], Encoding.Unicode); Log("Archived task " + task[0]); }
        string oldDll = Sys.RegDefault(@"SOFTWARE\Classes\CLSID\" + Sys.AuthClsid + @"\InprocServer32");
        Log("Old plug-in DLL: " + (oldDll ?? "(not registered)"));
        // The gateway is moved to the native plug-ins and restarted before any registration or
        // file of the old plug-in is removed.
        Sys.Call(gw, "SetAuthenticationPlugin", "native"); Sys.Call(gw, "SetAuthorizationPlugin", "native");
        Sys.Call(gw, "RecycleRpcApplicationPools"); Sys.RestartService("TSGateway");
        Log("RD Gateway switched to the native plug-ins.");
        // regsvr32 /u runs only for a DLL in the expected folder that still exists. Its exit code
        // is logged, not checked.
        if (oldDll != null && oldDll.IndexOf(@"\Orvix\", StringComparison.OrdinalIgnoreCase) >= 0 && File.Exists(oldDll))
            Log("regsvr32 /u exit " + Sys.Run(Sys.System32("regsvr32.exe"), "/u /s " + Sys.Quote(oldDll), log, false));
        foreach (string key in keys) if (Sys.KeyExists(key)) { Registry.LocalMachine.DeleteSubKeyTree(key, false); Log("Removed HKLM\\" + key); }
        foreach (string[] task in oldTasks) { DeleteTask(task[0]); Log("Removed task " + task[0]); }
        foreach (string folder in new[] { Path.Combine(Sys.ProgramFiles, "Gartavo"), Path.Combine(Sys.ProgramData, "Gartavo") })
        {
            if (!Directory.Exists(folder)) continue;
            // The zip name depends on which root the folder is in, and the folder name is kept
            // inside the archive.
            string zip = Path.Combine(archive, (folder.StartsWith(Sys.ProgramFiles, StringComparison.OrdinalIgnoreCase) ? "ProgramFiles" : "ProgramData") + "-Gartavo.zip");
            System.IO.Compression.ZipFile.CreateFromDirectory(folder, zip, System.IO.Compression.CompressionLevel.Optimal, true);
            // A folder is deleted only after its archive exists with a non-zero length.
            if (new FileInfo(zip).Length == 0) throw new GatewayException("Archive of " + folder + " failed; the folder was not deleted.");
            // A failed delete, for example because files are in use, is logged and the removal
            // continues.
            try { Directory.Delete(folder, true); Log("Archived to " + zip + " and deleted " + folder); }
            catch (Exception ex) { Log("Archived to " + zip + "; some files in " + folder + " are in use (" + ex.Message + "). Delete the rest after a restart."); }
        }
        // Keys in the archived config can be used only on this machine, so the README names it.
        File.WriteAllText(Path.Combine(archive, "README.txt"), "Archive of Gartavo RD Gateway v2.1 removed on " + DateTime.Now + ".\r\nRestore: unzip both folders to their original places, import every registry-*.reg (reg import),\r\nregister tasks from task-*.xml (schtasks /Create /XML), set the plug-ins from gateway-selection.json\r\nand restart TSGateway. Keys in config.json are DPAPI machine-protected: restore only on " + Environment.MachineName + ".\r\n");
        Log("Old Gartavo gateway removed. Archive: " + archive + ". Now use Install / repair + activate.");
        return archive;
    }

    /// <summary>
    /// Walks the whole Task Scheduler tree depth-first through the late-bound Schedule.Service COM
    /// object. A task is kept when its path or XML mentions the old product. Flag 1 in GetTasks
    /// includes hidden tasks, and the 0 passed to GetFolders is the reserved flag. Each result is
    /// [path, name, xml].
    /// </summary>
    private static List<string[]> GartavoTasks()
    {
        // Walk the task scheduler's folder tree through its COM object.
        List<string[]> result = new List<string[]>();
        object root = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
        Invoke(root, "Connect");
        Stack<object> folders = new Stack<object>();
        folders.Push(Invoke(root, "GetFolder", "\\"));
        while (folders.Count > 0)
        {
            object folder = folders.Pop();
            foreach (object task in (System.Collections.IEnumerable)Invoke(folder, "GetTasks", 1))
            {
                string path = (string)Get(task, "Path"), name = (string)Get(task, "Name"), xml = (string)Get(task, "Xml");
                if (path.IndexOf("Gartavo", StringComparison.OrdinalIgnoreCase) >= 0 || xml.IndexOf("Gartavo", StringComparison.OrdinalIgnoreCase) >= 0)
                    result.Add(new[] { path, name, xml });
            }
            foreach (object child in (System.Collections.IEnumerable)Invoke(folder, "GetFolders", 0)) folders.Push(child);
        }
        return result;
    }

    private static void DeleteTask(string path)
    {
        object root = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
        Invoke(root, "Connect");
        // Splits the full task path at the last backslash. For example, "\A\B\Job" gives folder
        // "\A\B" and name "Job", while a root task "\Job" gives slash 0 and folder "\".
        int slash = path.LastIndexOf('\\');
        object folder = Invoke(root, "GetFolder", slash <= 0 ? "\\" : path.Substring(0, slash));
        Invoke(folder, "DeleteTask", path.Substring(slash + 1), 0);
    }

    /// <summary>
    /// Late-bound calls through reflection. InvokeMember dispatches to the COM object's methods and
    /// properties.
    /// </summary>
    private static object Invoke(object target, string method, params object[] args) { return target.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, target, args); }
    private static object Get(object target, string property) { return target.GetType().InvokeMember(property, BindingFlags.GetProperty, null, target, null); }

    // ------------------------------------------------------------ diagnostics appendix

    public string CollectLogs(int hours)
    {
        // Exports events from the last given number of hours in four channels into a stamped
        // folder, then zips it. The folder is kept next to the zip.
        string folder = Path.Combine(Sys.StateRoot, "diagnostics", "logs-" + Sys.Stamp());
        Sys.ProtectFolder(folder);
        // The cutoff is converted to UTC and formatted as ISO 8601. For example, hours = 24 gives
        // the time one day ago ending in "Z", which the XPath filter compares against SystemTime.
        string since = DateTime.Now.AddHours(-hours).ToUniversalTime().ToString("o");
        string[] channels = { "Microsoft-Windows-TerminalServices-Gateway/Operational", "Microsoft-Windows-TerminalServices-RemoteConnectionManager/Operational", "Microsoft-Windows-TerminalServices-LocalSessionManager/Operational", "Application" };
        foreach (string channel in channels)
        {
            // The Application log is narrowed to the two named providers; the other channels keep
            // every event after the cutoff.
            string filter = channel == "Application" ? "*[System[Provider[@Name='OTCredRDGateway' or @Name='OTCredAgent'] and TimeCreated[@SystemTime>='" + since + "']]]" : "*[System[TimeCreated[@SystemTime>='" + since + "']]]";
            StringBuilder text = new StringBuilder();
            try
            {
                using (EventLogReader reader = new EventLogReader(new EventLogQuery(channel, PathType.LogName, filter)))
                    for (EventRecord record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
                        using (record)
                        {
                            // A record whose description cannot be formatted is still listed, with
                            // an empty description.
                            string description; try { description = record.FormatDescription(); } catch { description = ""; }
                            text.AppendLine(record.TimeCreated + "  " + record.Id + "  " + record.LevelDisplayName + "  " + record.ProviderName + "  " + description);
                        }
            }
            catch (Exception ex) { text.AppendLine("Unavailable: " + ex.Message); }
            // "/" in a channel name is not allowed in file names, so it becomes "-".
            File.WriteAllText(Path.Combine(folder, channel.Replace('/', '-') + ".txt"), text.ToString());
        }
        File.WriteAllText(Path.Combine(folder, "tls-bindings.txt"), Sys.Capture(Sys.System32("netsh.exe"), "http show sslcert"));
        string zip = folder + ".zip";
        System.IO.Compression.ZipFile.CreateFromDirectory(folder, zip);
        Log("Logs collected: " + zip);
        return zip;
    }

    // Read-only snapshot of the security-relevant machine state. Every section is
    // wrapped and reports its own failure, so one missing class does not hide the rest.
    public string SecurityAudit()
    {
        // Sections run one after another through the section helper. A section that throws is left
        // out of the report and recorded under "Errors", so later sections still run.
        Dictionary<string, object> report = new Dictionary<string, object>();
        report["Time"] = DateTime.Now.ToString("o");
        report["Computer"] = Environment.MachineName;
        report["ReadOnlyAudit"] = true;
        List<object> errors = new List<object>();
        Action<string, Func<object>> section = delegate(string name, Func<object> work)
        {
            try { report[name] = work(); }
            catch (Exception ex) { errors.Add(new Dictionary<string, object> { { "Section", name }, { "Error", ex.Message } }); }
        };
        // Runs a WMI query and keeps only the requested properties of each object, one dictionary
        // per object.
        Func<string, string, string[], object> wmi = delegate(string ns, string q, string[] props)
        {
            return Sys.All(ns, q).Select(o =>
            {
                Dictionary<string, object> row = new Dictionary<string, object>();
                foreach (string p in props) row[p] = Sys.Prop(o, p);
                return row;
            }).ToArray();
        };
        section("OperatingSystem", delegate() { return wmi(@"root\CIMV2", "SELECT * FROM Win32_OperatingSystem", new[] { "Caption", "Version", "BuildNumber", "LastBootUpTime" }); });
        section("Hotfixes", delegate() { return wmi(@"root\CIMV2", "SELECT * FROM Win32_QuickFixEngineering", new[] { "HotFixID", "InstalledOn" }); });
        section("Services", delegate() { return wmi(@"root\CIMV2", "SELECT * FROM Win32_Service WHERE Name='TSGateway' OR Name='OTCredAgent' OR Name='TermService' OR Name='MpsSvc' OR Name='WinDefend' OR Name='WinRM' OR Name='W3SVC'", new[] { "Name", "State", "StartMode", "StartName", "PathName" }); });
        section("RdpListener", delegate() { return wmi(@"root\CIMV2\TerminalServices", "SELECT * FROM Win32_TSGeneralSetting WHERE TerminalName='RDP-tcp'", new[] { "UserAuthenticationRequired", "SecurityLayer", "MinEncryptionLevel", "SSLCertificateSHA1Hash" }); });
        section("Gateway", delegate() { ManagementObject g = Sys.Gateway(); return new Dictionary<string, object> { { "Configured", Sys.Prop(g, "IsConfigured") }, { "Authentication", Sys.Prop(g, "AuthenticationPluginName") }, { "Authorization", Sys.Prop(g, "AuthorizationPluginName") }, { "Certificate", Sys.CertHashText(g) } }; });
        section("Certificates", delegate() { return Sys.UsableCertificates().Select(c => new Dictionary<string, object> { { "Subject", c.Subject }, { "Issuer", c.Issuer }, { "Thumbprint", c.Thumbprint }, { "NotAfter", c.NotAfter.ToString("o") } }).ToArray(); });
        section("FirewallProfiles", delegate() { return wmi(@"root\StandardCimv2", "SELECT * FROM MSFT_NetFirewallProfile", new[] { "Name", "Enabled", "DefaultInboundAction", "LogBlocked" }); });
        section("Defender", delegate() { return wmi(@"root\Microsoft\Windows\Defender", "SELECT * FROM MSFT_MpComputerStatus", new[] { "AntivirusEnabled", "RealTimeProtectionEnabled", "IsTamperProtected", "AntivirusSignatureLastUpdated" }); });
        section("SMBServer", delegate() { return wmi(@"root\Microsoft\Windows\SMB", "SELECT * FROM MSFT_SmbServerConfiguration", new[] { "EnableSMB1Protocol", "RequireSecuritySignature", "EncryptData" }); });
        section("ListeningTCP", delegate() { return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(e => e.ToString()).Distinct().ToArray(); });
        section("AccountPolicy", delegate() { return Sys.Capture(Sys.System32("net.exe"), "accounts").Trim(); });
        section("CredentialProtection", delegate()
        {
            using (RegistryKey lsa = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa"))
                return new Dictionary<string, object> { { "RunAsPPL", lsa == null ? null : lsa.GetValue("RunAsPPL") } };
        });
        section("Signatures", delegate()
        {
            // The registered DLL path is null when nothing is registered. Null or missing paths
            // are skipped.
            string[] watched = { Sys.RegDefault(@"SOFTWARE\Classes\CLSID\" + Sys.AuthClsid + @"\InprocServer32"), Sys.InstalledToken, Sys.InstalledManager };
            return watched.Where(p => p != null && File.Exists(p)).Select(p => new Dictionary<string, object> { { "Path", p }, { "SHA256", Sys.Sha256(p) }, { "SignedByGartavo", Sys.SignedByGartavo(p) } }).ToArray();
        });
        section("GatewayPolicy", delegate()
        {
            // Without a policy, ReadPolicy throws and this section becomes an error entry. Only
            // counts and names are reported, never key material.
            Dictionary<string, object> p = ReadPolicy();
            Dictionary<string, object> profiles = Sys.Obj(p, "permanentProfiles");
            return new Dictionary<string, object> { { "Gateway", Sys.Str(p, "gateway") }, { "Targets", Sys.List(p, "targets").ToArray() }, { "Users", Sys.List(p, "users").Count }, { "RestrictClientIP", Sys.Bool(p, "restrictClientIP", true) }, { "Clients", Sys.List(p, "clients").ToArray() }, { "KeyCount", Sys.Obj(p, "keys").Count }, { "PermanentProfiles", profiles.Count }, { "MaintenanceTask", TaskExists() } };
        });
        report["Errors"] = errors;
        string folder = Path.Combine(Sys.StateRoot, "diagnostics");
        Sys.ProtectFolder(folder);
        string path = Path.Combine(folder, "security-audit-" + Sys.Stamp() + ".json");
        // With no encoding given, File.WriteAllText writes UTF-8 without a byte-order mark.
        File.WriteAllText(path, Sys.ToJson(report));
        Log("Read-only security audit saved: " + path + " (" + errors.Count + " sections unavailable). Keys, verifiers and RDP files are never exported.");
        return path;
    }
}
