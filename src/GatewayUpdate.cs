/*
 * Checks a web portal for a newer gateway build and, when asked, downloads, verifies and launches
 * its installer. Values under one HKLM registry key hold the portal override, the auto-update
 * switch and the last attempt marker. FetchOffer reads the portal's JSON, ParseOffer turns it into
 * an UpdateOffer or throws, and Check or Install compare its version with this executable's file
 * version. Install can first wait for gateway sessions to drain, then calls Download to fetch and
 * verify the file, records the attempt and starts the installer without waiting for it. Failures
 * surface as GatewayException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Management;
using Microsoft.Win32;

// Self-update. The portal at /api/update/rdgateway publishes the offer; this
// client downloads the installer over TLS, proves it (size, SHA-256 against
// the offer, Gartavo Authenticode, file version) and runs it.
internal static class GatewayUpdate
{
    public const string Server = "https://cred.orvixtech.example";
    /// <summary>
    /// Registry path under HKLM shared by Portal, AutoUpdateEnabled, SetAutoUpdate, Install and
    /// AttemptMarker.
    /// </summary>
    private const string Key = @"SOFTWARE\RaldeDex\RDGateway";
    /// <summary>
    /// 64 MiB, that is 67,108,864 bytes; ParseOffer rejects any offered size above this, or below
    /// 4096.
    /// </summary>
    private const long MaxInstallerSize = 64L * 1024 * 1024;

    // The portal in use: the UpdateServer value beside AutoUpdate, where one is set, else Server.
    public static string Portal
    {
        get
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Key))
            {
                string value = key == null ? null : key.GetValue("UpdateServer") as string;
                // A missing key, a missing value or an empty string falls back to Server. Trailing
                // slashes are stripped so the paths appended in FetchOffer and Download don't get
                // a double slash.
                return string.IsNullOrEmpty(value) ? Server : value.TrimEnd('/');
            }
        }
    }

    public static string UpdateRoot
    {
        // Folder that receives downloaded installers and the installer logs named in Install.
        get { return Path.Combine(Sys.StateRoot, "Updates"); }
    }

    public static Version InstalledVersion
    {
        get
        {
            // Read from the running executable's file version resource rather than its assembly
            // version, so it compares like for like with the downloaded installer's file version
            // in Download.
            FileVersionInfo v = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart);
        }
    }

    // Default on: only an explicit 0 turns automatic updates off.
    public static bool AutoUpdateEnabled
    {
        get
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Key))
            {
                object value = key == null ? null : key.GetValue("AutoUpdate");
                // Convert.ToInt32 accepts a DWord or a numeric string; 1, 5 or any other non-zero
                // value keeps updates on.
                return value == null || Convert.ToInt32(value) != 0;
            }
        }
    }

    public static void SetAutoUpdate(bool on)
    {
        Sys.AssertAdmin();
        // CreateSubKey opens the key or creates it when it is absent, so the setting can be
        // written on a machine where the key does not exist yet.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
        {
            key.SetValue("AutoUpdate", on ? 1 : 0, RegistryValueKind.DWord);
        }
    }

    // The offer, validated field by field. The portal's reply is never
    // trusted for shape: version, file name, URL and size must all already
    // agree with each other and with this build's naming.
    public static UpdateOffer ParseOffer(string json)
    {
        // DeserializeObject returns a dictionary only for a JSON object; an array or a bare value
        // leaves doc null.
        Dictionary<string, object> doc = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
        if (doc == null)
        {
            throw new GatewayException("Invalid update offer.");
        }
        Func<string, string> Field = (name) =>
        {
            object value;
            // A field that is missing or is not a JSON string reads as null, so a numeric version
            // or hash fails its check below.
            return doc.TryGetValue(name, out value) ? value as string : null;
        };
        string rawVersion = Field("version");
        if (rawVersion == null || !Regex.IsMatch(rawVersion, @"^\d{1,5}\.\d{1,5}\.\d{1,5}\.\d{1,5}$"))
        {
            throw new GatewayException("Invalid update version.");
        }
        UpdateOffer offer = new UpdateOffer();
        offer.Version = new Version(rawVersion);
        // The file name is derived from the version, not taken from the reply; the optional file
        // and url fields below can only confirm it.
        offer.File = "OTCredRDGatewaySetup-" + offer.VersionText + "-x64.exe";
        if (Field("platform") != "rdgateway")
        {
            throw new GatewayException("Update offer is not for OT Cred RD Gateway.");
        }
        // The file and url fields are optional, but when present they must match exactly, so a
        // null or non-string value fails as well.
        if (doc.ContainsKey("file") && Field("file") != offer.File)
        {
            throw new GatewayException("Update file name does not match its version.");
        }
        if (doc.ContainsKey("url") && Field("url") != "/download/" + offer.File)
        {
            throw new GatewayException("Update URL is not the OT Cred download path.");
        }
        string hash = Field("sha256");
        if (hash == null || !Regex.IsMatch(hash, @"^[0-9a-fA-F]{64}$"))
        {
            throw new GatewayException("Invalid update SHA-256.");
        }
        // Lowercased to give the stored hash one form for logging; the comparison in Download
        // ignores case anyway.
        offer.Sha256 = hash.ToLowerInvariant();
        object size;
        // JavaScriptSerializer yields int or long for whole numbers, so a fractional number or a
        // quoted size fails here.
        if (!doc.TryGetValue("size", out size) || (!(size is int) && !(size is long)))
        {
            throw new GatewayException("Update offer has no size.");
        }
        offer.Size = Convert.ToInt64(size);
        if (offer.Size < 4096 || offer.Size > MaxInstallerSize)
        {
            throw new GatewayException("Update size out of range.");
        }
        return offer;
    }

    // HTTP 404 = no update published; a parse error or bad request is not that.
    public static UpdateOffer FetchOffer()
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Portal + "/api/update/rdgateway");
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        // Redirects are refused so the offer can only come from the portal itself.
        request.AllowAutoRedirect = false;
        // The installed file version is sent in the User-Agent, formatted by Version.ToString.
        request.UserAgent = "ObveRel/" + InstalledVersion;
        try
        {
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                char[] buffer = new char[16384];
                int read = reader.ReadBlock(buffer, 0, buffer.Length);
                // A full buffer means the body may continue, so any offer of 16384 characters or
                // more is refused rather than parsed in truncated form.
                if (read == buffer.Length)
                {
                    throw new GatewayException("Update offer too large.");
                }
                return ParseOffer(new string(buffer, 0, read));
            }
        }
        catch (WebException exception)
        {
            using (HttpWebResponse response = exception.Response as HttpWebResponse)
            {
                // Only a 404 maps to "nothing published"; any other HTTP or network failure
                // surfaces as GatewayException. The error response is disposed either way.
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
                throw new GatewayException("Update check failed: " + exception.Message);
            }
        }
    }

    // Cheap check: no quiet window, just the verdict.
    public static string Check()
    {
        // Unlike Install, this asserts no admin rights and never waits or downloads.
        UpdateOffer offer = FetchOffer();
        Version installed = InstalledVersion;
        if (offer == null)
        {
            return "No OT Cred RD Gateway update is published. Installed: " + installed.ToString(4) + ".";
        }
        // An offer equal to or older than the installed build counts as current, so a downgrade is
        // never reported.
        if (offer.Version <= installed)
        {
            return "OT Cred RD Gateway " + installed.ToString(4) + " is up to date.";
        }
        return "Update available: " + offer.VersionText + " (installed " + installed.ToString(4) + ").";
    }

    // Live RD Gateway sessions: the TSGateway WMI class only has instances
    // while connections exist, so an empty/missing class means "zero".
    public static int ActiveConnections()
    {
        try
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2\TerminalServices", "SELECT * FROM Win32_TSGatewayConnection"))
            using (ManagementObjectCollection instances = searcher.Get())
            {
                return instances.Count;
            }
        }
        catch (ManagementException)
        {
            return 0;
        }
    }

    // Check, wait for a quiet window on automatic runs, download, verify and
    // install.
    public static string Install(bool automatic, bool silent, Action<string> log)
    {
        // Checked before any network work, since the HKLM marker write and the installer launch
        // come later.
        Sys.AssertAdmin();
        UpdateOffer offer = FetchOffer();
        Version installed = InstalledVersion;
        if (offer == null)
        {
            return "No OT Cred RD Gateway update is published.";
        }
        if (offer.Version <= installed)
        {
            return "OT Cred RD Gateway " + installed.ToString(4) + " is up to date.";
        }
        if (automatic)
        {
            string[] attempt = AttemptMarker();
            long age;
            // Skips a repeat of the same version within 24 hours (86,400,000 ms). A marker for
            // this version stamped one hour ago returns here, while a different version or a stamp
            // older than a day lets the run continue. Manual runs ignore the marker.
            if (attempt != null && attempt.Length == 2 && attempt[0] == offer.VersionText
                && long.TryParse(attempt[1], out age) && UnixMs() - age < (long)TimeSpan.FromDays(1).TotalMilliseconds)
            {
                return "Update " + offer.VersionText + " was already started today; see " + UpdateRoot + @"\Update-*.log.";
            }
            DateTime deadline = DateTime.UtcNow.AddHours(2);
            int active;
            // Polls every five minutes. The deadline is checked only while sessions remain, so a
            // gateway that stays busy gives up on the first poll after two hours, about 2 h 5 min
            // after starting.
            while ((active = ActiveConnections()) > 0)
            {
                if (DateTime.UtcNow > deadline)
                {
                    return "Update " + offer.VersionText + " postponed: " + active + " active RD Gateway connection(s). It is tried again at the next maintenance run.";
                }
                System.Threading.Thread.Sleep(TimeSpan.FromMinutes(5));
            }
        }
        // Download throws on any failed check, so the marker below is written only for an
        // installer that passed every check, and a failed run is retried next time.
        string installer = Download(offer, log);
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
        {
            key.SetValue("UpdateAttempt", offer.VersionText + "|" + UnixMs(), RegistryValueKind.String);
        }
        string logFile = Path.Combine(UpdateRoot, "Update-" + offer.VersionText + "-" + Sys.Stamp() + ".log");
        // The installer writes this log itself, so the file may not exist yet when this method
        // returns.
        string arguments = (silent ? "/VERYSILENT" : "/SILENT") + " /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /UPDATE /LOG=" + Sys.Quote(logFile);
        // Started without waiting, so the returned message reports the launch, not the result of
        // the installation.
        Process.Start(new ProcessStartInfo(installer, arguments) { UseShellExecute = false, WorkingDirectory = UpdateRoot });
        return "OT Cred RD Gateway " + offer.VersionText + " verified (Gartavo signature, SHA-256) and started; installed " + installed.ToString(4) + ". TSGateway restarts once; log: " + logFile;
    }

    // Streams to a .partial, verifies size, SHA-256, the Gartavo signature and
    // the file version, and only then renames to the final name; earlier
    // installers are pruned first so the updates folder stays bounded.
    private static string Download(UpdateOffer offer, Action<string> log)
    {
        Sys.ProtectFolder(UpdateRoot);
        // Every earlier installer is deleted, including one with this offer's name; files that are
        // locked or denied are left in place without error.
        foreach (string file in Directory.GetFiles(UpdateRoot, "OTCredRDGatewaySetup-*.exe"))
        {
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        string final = Path.Combine(UpdateRoot, offer.File);
        // Bytes land in a .partial file, so the final name only ever holds a file that passed
        // every check.
        string partial = final + ".partial";
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Portal + "/download/" + offer.File);
        request.Timeout = 60000;
        request.ReadWriteTimeout = 60000;
        // Redirects are refused here too, so the bytes come only from the portal's /download path.
        request.AllowAutoRedirect = false;
        request.UserAgent = "ObveRel/" + InstalledVersion;
        try
        {
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream source = response.GetResponseStream())
            using (FileStream target = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += read;
                    // Counted per chunk, so an oversized body is stopped as soon as it exceeds the
                    // offer instead of being written out in full.
                    if (total > offer.Size)
                    {
                        throw new GatewayException("Update download is larger than offered.");
                    }
                    target.Write(buffer, 0, read);
                }
                // A body that ends early, such as one cut off by a dropped connection, fails here.
                if (total != offer.Size)
                {
                    throw new GatewayException("Update download size does not match the offer.");
                }
            }
            // Hashing runs after the using block has closed the write stream, so the complete file
            // is read.
            if (!string.Equals(Sys.Sha256(partial), offer.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new GatewayException("Update SHA-256 does not match the offer.");
            }
            // Publisher signature check through Sys. The hash alone only proves the bytes match
            // what the portal advertised.
            if (!Sys.SignedByGartavo(partial))
            {
                throw new GatewayException("The update is not signed by GARTAVO TECHNOLOGIES PRIVATE LIMITED (valid, timestamped, not revoked).");
            }
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(partial);
            Version version = new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
            // Rejects a correctly signed but different build served under this version's file
            // name.
            if (version != offer.Version)
            {
                throw new GatewayException("The update's version " + version + " is not the offered " + offer.VersionText + ".");
            }
            // File.Move fails when the target exists, so a leftover final file is removed first.
            if (File.Exists(final))
            {
                File.Delete(final);
            }
            File.Move(partial, final);
            if (log != null)
            {
                log("Downloaded and verified " + offer.File + " (" + offer.Size + " bytes, SHA-256 " + offer.Sha256 + ").");
            }
            return final;
        }
        catch (WebException exception)
        {
            // Only network errors are rewrapped; GatewayExceptions from the checks above propagate
            // unchanged.
            throw new GatewayException("Update download failed: " + exception.Message);
        }
        finally
        {
            // Runs on every exit. After a successful move the partial no longer exists; on failure
            // it is removed so no unverified bytes remain.
            if (File.Exists(partial))
            {
                try { File.Delete(partial); }
                catch (IOException) { }
            }
        }
    }

    private static string[] AttemptMarker()
    {
        string attempt;
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Key))
        {
            attempt = key == null ? null : key.GetValue("UpdateAttempt") as string;
        }
        // Install expects two parts, the version and the millisecond stamp it wrote, and its
        // length check passes over any other shape.
        return attempt == null ? null : attempt.Split('|');
    }

    private static long UnixMs()
    {
        // Milliseconds since the Unix epoch in UTC, matching the stamp stored in the UpdateAttempt
        // value.
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }
}
