/*
 * Supplies the shared helpers that a Windows RD Gateway plug-in manager uses to install and check
 * its payload. The helpers read and write the JSON policy file, lock down folders, files and
 * registry keys, run system tools, control services and query WMI. They also check Authenticode
 * signatures and vet the gateway's TLS certificate. All members are static, and the only shared
 * state is the JSON serializer and the fixed paths and names derived from the constants. Most
 * checks report failure by throwing GatewayException with a message meant for the operator.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

internal static class Sys
{
  /// <summary>
  /// SignedByGartavo compares these two values with the O= and SERIALNUMBER= entries of a signing
  /// certificate's subject.
  /// </summary>
  public const string Organization = "GARTAVO TECHNOLOGIES PRIVATE LIMITED";
  public const string Registration = "U00000XX0000PTC000000";
  /// <summary>
  /// The two COM class IDs and ProgIDs below also make up the registry paths in ProjectKeys.
  /// </summary>
  public const string AuthClsid = "{D339BF30-EBDE-46E5-B055-3F230423A671}", PolicyClsid = "{5BCD1963-47A8-421A-9AEA-5AE44708CCD0}";
  public const string AuthProg = "OTCred.RDG.Auth", PolicyProg = "OTCred.RDG.Policy", EventSourceKey = @"SYSTEM\CurrentControlSet\Services\EventLog\Application\OTCredRDGateway";
  public static readonly string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
  public static readonly string ProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
  public static readonly string Windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
  /// <summary>
  /// These are HKLM-relative paths: the settings key, the CLSID and ProgID keys for both classes,
  /// and the entries under the gateway's authentication and authorization plug-in lists.
  /// </summary>
  public static readonly string[] ProjectKeys = new[]{@"SOFTWARE\OTCred\RDGateway",@"SOFTWARE\Classes\CLSID\"+AuthClsid,@"SOFTWARE\Classes\CLSID\"+PolicyClsid,@"SOFTWARE\Classes\"+AuthProg,@"SOFTWARE\Classes\"+PolicyProg,@"SOFTWARE\Microsoft\Terminal Server Gateway\Authentication plug-ins\"+AuthProg,@"SOFTWARE\Microsoft\Terminal Server Gateway\Authorization plug-ins\"+PolicyProg};
  /// <summary>
  /// The default JSON length limit is raised to 16,777,216 characters (16 × 1024 × 1024), so larger
  /// policy files still parse and serialize.
  /// </summary>
  static readonly JavaScriptSerializer serializer = new JavaScriptSerializer{MaxJsonLength=16777216};

  /// <summary>
  /// WinVerifyTrust returns 0 only when the file's signature verifies under the given action and
  /// settings. SignatureValid treats any other value as failure.
  /// </summary>
  [DllImport("wintrust.dll", CharSet=CharSet.Unicode)]
  static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  struct WINTRUST_FILE_INFO { public uint cbStruct; public string pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject; }
  [StructLayout(LayoutKind.Sequential)]
  struct WINTRUST_DATA {
    public uint cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData; public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    public IntPtr pFile; public uint dwStateAction; public IntPtr hWVTStateData, pwszURLReference;
    public uint dwProvFlags, dwUIContext; public IntPtr pSignatureSettings;
  }

  /// <summary>
  /// Root and its children live under ProgramData. StateRoot is a sibling folder, and the installed
  /// binaries live under Program Files.
  /// </summary>
  public static string Root { get { return Path.Combine(ProgramData, "OTCred", "RDGateway"); } }
  public static string ConfigPath { get { return Path.Combine(Root, "config.json"); } }
  public static string BackupRoot { get { return Path.Combine(Root, "backups"); } }
  public static string StateRoot { get { return Path.Combine(ProgramData, "OTCred", "RDGatewaySetup"); } }
  public static string InstalledRoot { get { return Path.Combine(ProgramFiles, "OTCred", "RDGateway"); } }
  public static string InstalledToken { get { return Path.Combine(InstalledRoot, "OTCredToken.exe"); } }
  public static string InstalledManager { get { return Path.Combine(InstalledRoot, "OTCredGatewayManager.exe"); } }

  public static bool IsAdmin() { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
  /// <summary>
  /// The administrator check runs first, so a non-admin 64-bit process gets the administrator
  /// message.
  /// </summary>
  public static void AssertAdmin() { if (!IsAdmin()) throw new GatewayException("Run OT Cred Gateway Manager as administrator."); if (!Environment.Is64BitProcess) throw new GatewayException("64-bit process required."); }
  public static string CurrentUser() { return WindowsIdentity.GetCurrent().Name; }
  /// <summary>
  /// The fields run from largest to smallest unit with fixed widths and a trailing Z, so in UTC the
  /// stamps sort lexically in time order.
  /// </summary>
  public static string Stamp() { return DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ"); }
  public static Dictionary<string,object> ReadJson(string path)
  {
    // The `as` cast turns a top-level array or scalar into null, so only a JSON object is
    // accepted.
    var d = serializer.DeserializeObject(File.ReadAllText(path)) as Dictionary<string,object>;
    if (d == null) throw new GatewayException("Invalid JSON object: " + path);
    return d;
  }
  public static string ToJson(object value)
  {
    return Indent(serializer.Serialize(value));
  }
  static string Indent(string json)
  {
    // The serializer emits compact JSON with no whitespace outside strings. For example, {"a":1}
    // becomes {, a newline, two spaces, "a": 1, a newline and }, with depth going from 0 to 1 and
    // back. Characters inside strings are copied unchanged.
    var sb = new StringBuilder(); int depth = 0; bool instr = false;
    for (int i = 0; i < json.Length; i++) { char ch = json[i];
      // A quote is escaped when an odd number of backslashes stands right before it; an even
      // number is escaped backslashes, so the quote still ends the string.
      if (ch == '"') { int slashes = 0; while (slashes < i && json[i-1-slashes] == '\\') slashes++; if (slashes % 2 == 0) instr = !instr; }
      if (instr) { sb.Append(ch); continue; }
      if (ch == '{' || ch == '[') { sb.Append(ch).Append("\r\n").Append(new string(' ', ++depth*2)); }
      else if (ch == '}' || ch == ']') { sb.Append("\r\n").Append(new string(' ', --depth*2)).Append(ch); }
      else if (ch == ',') { sb.Append(ch).Append("\r\n").Append(new string(' ', depth*2)); }
      else if (ch == ':') sb.Append(": ");
      else sb.Append(ch);
    }
    return sb.ToString();
  }
  /// <summary>
  /// A missing key and a null value both give an empty string. Any other value is converted with
  /// Convert.ToString.
  /// </summary>
  public static string Str(Dictionary<string,object> d,string key) { object v; return d.TryGetValue(key,out v)&&v!=null?Convert.ToString(v):""; }
  public static List<string> List(Dictionary<string,object> d,string key)
  {
    // A string is rejected here even though it is IEnumerable, because it would otherwise split
    // into one entry per character. A missing key gives an empty list.
    object v; var r=new List<string>(); if(d.TryGetValue(key,out v)&&v is IEnumerable&&!(v is string)) foreach(var item in (IEnumerable)v) r.Add(Convert.ToString(item));
    return r;
  }
  public static Dictionary<string,object> Obj(Dictionary<string,object> d,string key)
  {
    object v;
    return d.TryGetValue(key,out v) && v is Dictionary<string,object> ? (Dictionary<string,object>)v : new Dictionary<string,object>();
  }
  public static bool Bool(Dictionary<string,object> d,string key,bool fallback)
  {
    object v;
    // Only a real JSON boolean counts. A string such as "true" falls back.
    return d.TryGetValue(key,out v) && v is bool ? (bool)v : fallback;
  }
  public static void ProtectFolder(string path)
  {
    Directory.CreateDirectory(path);
    // Inheritance is blocked and inherited rules are discarded, so the folder ends up with exactly
    // the two rules below: full control for SYSTEM and for Administrators, passed on to subfolders
    // and files.
    var security=new DirectorySecurity(); security.SetAccessRuleProtection(true,false);
    foreach(var sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid})
      security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
    Directory.SetAccessControl(path,security);
  }
  public static FileSecurity AdminOnlyFile()
  {
    // This is the same protected two-entry ACL without inheritance flags, returned for the caller
    // to apply when it creates a file.
    var security=new FileSecurity(); security.SetAccessRuleProtection(true,false);
    foreach(var sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid})
      security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,AccessControlType.Allow));
    return security;
  }
  public static void ReplaceKeepAcl(string path, string content, Encoding encoding)
  {
    // The file at path must already exist, because its ACL is read first. The temporary file gets
    // that ACL before any content is written, and File.Replace then swaps it into place. If any
    // step throws, the finally block removes the leftover temporary file.
    var security=File.GetAccessControl(path); var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
    try { using(File.Create(temporary)){} File.SetAccessControl(temporary,security); File.WriteAllText(temporary,content,encoding); File.Replace(temporary,path,null); }
    finally { if(File.Exists(temporary)) File.Delete(temporary); }
  }
  public static void WritePolicy(Dictionary<string,object> policy)
  {
    // The policy is written as UTF-8 without a byte order mark and keeps whatever ACL config.json
    // already has.
    ReplaceKeepAcl(ConfigPath,ToJson(policy),new UTF8Encoding(false));
  }

  public static void GrantFile(string path, string identity, FileSystemRights rights, bool inherit)
  {
    var flags = inherit ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None;
    var rule = new FileSystemAccessRule(new NTAccount(identity), rights, flags, PropagationFlags.None, AccessControlType.Allow);
    // Inheritance flags apply only to directories. For a file, a plain rule is added and the
    // inherit argument is ignored.
    if (Directory.Exists(path)) { var s = Directory.GetAccessControl(path); s.AddAccessRule(rule); Directory.SetAccessControl(path, s); }
    else { var s = File.GetAccessControl(path); s.AddAccessRule(new FileSystemAccessRule(new NTAccount(identity), rights, AccessControlType.Allow)); File.SetAccessControl(path, s); }
  }
  public static string Sha256(string path)
  {
    using (var f = File.OpenRead(path)) using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "");
  }
  public static bool KeyExists(string sub) { using (var k = Registry.LocalMachine.OpenSubKey(sub)) return k != null; }
  public static string RegDefault(string sub) { using (var k = Registry.LocalMachine.OpenSubKey(sub)) return k == null ? null : k.GetValue(null) as string; }
  public static void GrantRegistryRead(string sub, IEnumerable<string> identities)
  {
    // The key is opened with ChangePermissions so its ACL can be rewritten. A missing key throws,
    // and in the recursion that includes any subkey that cannot be opened.
    using (var k = Registry.LocalMachine.OpenSubKey(sub, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.QueryValues | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions | RegistryRights.ChangePermissions))
    {
      if (k == null) throw new GatewayException("Missing plug-in registration: HKLM\\" + sub);
      var security=k.GetAccessControl();
      foreach(var identity in identities)
        security.AddAccessRule(new RegistryAccessRule(identity,RegistryRights.ExecuteKey,InheritanceFlags.ContainerInherit,PropagationFlags.None,AccessControlType.Allow));
      k.SetAccessControl(security);
      // The rule is applied to every subkey by explicit recursion, in addition to being marked
      // ContainerInherit on the parent.
      foreach (var sk in k.GetSubKeyNames()) GrantRegistryRead(sub + "\\" + sk, identities);
    }
  }

  public static int Run(string exe, string arguments, Action<string> log, bool quiet = false)
  {
    // Stdout and stderr are collected into one list in arrival order. The lock is needed because
    // the two events can fire on different threads.
    var si = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
    using (var p = new Process { StartInfo = si })
    {
      var lines = new List<string>();
      DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
      p.OutputDataReceived += collect; p.ErrorDataReceived += collect;
      // The parameterless WaitForExit also waits for the redirected async streams to finish, so
      // lines is complete before it is logged. A nonzero exit code is returned, not thrown.
      p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine(); p.WaitForExit();
      if (!quiet && log != null) foreach (var line in lines) if (line.Trim().Length > 0) log("  " + line);
      return p.ExitCode;
    }
  }
  public static string Capture(string exe, string arguments)
  {
    var si = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
    // Stderr is drained alongside stdout even though it is discarded, so a chatty child cannot
    // stall on either full pipe.
    using (var p = Process.Start(si)) { var error = p.StandardError.ReadToEndAsync(); var output = p.StandardOutput.ReadToEnd(); error.Wait(); p.WaitForExit(); return output; }
  }
  /// <summary>
  /// Embedded double quotes are removed, not escaped. For example, a"b becomes "ab", so an argument
  /// cannot break out of its quotes.
  /// </summary>
  public static string Quote(string s) { return "\"" + s.Replace("\"", "") + "\""; }
  public static string System32(string name) { return Path.Combine(Windows, "System32", name); }
  public static string PowerShellExe { get { return System32(@"WindowsPowerShell\v1.0\powershell.exe"); } }
  public static void RegExport(string sub, string file)
  {
    // /y overwrites an existing export file. Output is suppressed, and only the exit code decides
    // success.
    if (Run(System32("reg.exe"), "export " + Quote("HKLM\\"+sub) + " " + Quote(file) + " /y", null, true) != 0) throw new GatewayException("Registry backup failed: HKLM\\"+sub);
  }
  public static void RegImport(string file) { if (Run(System32("reg.exe"), "import " + Quote(file), null, true) != 0) throw new GatewayException("Registry restore failed: " + file); }
  public static bool ServiceExists(string name) { return ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, name, StringComparison.OrdinalIgnoreCase)); }
  /// <summary>
  /// A service that is already running is left alone. Otherwise the method waits up to two minutes
  /// for Running, and the wait throws on timeout.
  /// </summary>
  public static void StartService(string name) { using (var s = new ServiceController(name)) { if (s.Status != ServiceControllerStatus.Running) { s.Start(); s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(2)); } } }
  public static void RestartService(string name)
  {
    // A service that is not fully stopped is stopped first. Each phase gets up to two minutes.
    using (var s = new ServiceController(name)) { if (s.Status != ServiceControllerStatus.Stopped) { s.Stop(); s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(2)); } s.Start(); s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(2)); }
  }
  public static ManagementScope Scope(string ns)
  {
    // The path \\.\ targets the local machine. Packet privacy and enabled privileges are requested
    // for the connection.
    var options = new ConnectionOptions { Authentication = AuthenticationLevel.PacketPrivacy, Impersonation = ImpersonationLevel.Impersonate, EnablePrivileges = true };
    var scope = new ManagementScope("\\\\.\\" + ns, options); scope.Connect(); return scope;
  }
  public static ManagementObject First(string ns, string query)
  {
    // The first result is returned as soon as it is found. Null means the query matched nothing.
    using (var searcher = new ManagementObjectSearcher(Scope(ns), new ObjectQuery(query))) foreach (ManagementObject o in searcher.Get()) return o;
    return null;
  }
  public static List<ManagementObject> All(string ns, string query)
  {
    var r = new List<ManagementObject>();
    using (var searcher = new ManagementObjectSearcher(Scope(ns), new ObjectQuery(query))) foreach (ManagementObject o in searcher.Get()) r.Add(o);
    return r;
  }
  public static ManagementObject Gateway()
  {
    var o = First(@"root\CIMV2\TerminalServices", "SELECT * FROM Win32_TSGatewayServerSettings");
    if (o == null) throw new GatewayException("RD Gateway WMI instance unavailable. Install the RD Gateway role first.");
    return o;
  }
  public static ManagementObject RdpListener()
  {
    var o = First(@"root\CIMV2\TerminalServices", "SELECT * FROM Win32_TSGeneralSetting WHERE TerminalName='RDP-tcp'");
    if (o == null) throw new GatewayException("RDP-tcp listener unavailable.");
    return o;
  }

  public static void Call(ManagementObject o, string method, params object[] args)
  {
    // A null return value counts as success. Otherwise the value must parse as an unsigned number,
    // and anything other than 0 throws with that code.
    var r = o.InvokeMethod(method, args); uint code = 0;
    if (r != null && !uint.TryParse(Convert.ToString(r), out code)) throw new GatewayException(method + " returned an invalid status.");
    if (code != 0) throw new GatewayException(method + " failed with WMI error " + code + ".");
  }

  /// <summary>
  /// A missing or invalid property name makes the indexer throw ManagementException, which is
  /// reported as an empty string, the same as a null value.
  /// </summary>
  public static string Prop(ManagementBaseObject o,string name) { try { var v=o[name]; return v==null?"":Convert.ToString(v); } catch(ManagementException) { return ""; } }
  /// <summary>
  /// The hash bytes become uppercase hex without dashes, the same form that Sha256 and
  /// MachineCertificate use.
  /// </summary>
  public static string CertHashText(ManagementBaseObject gateway) { var b=gateway["CertHash"] as byte[]; return b==null?"":BitConverter.ToString(b).Replace("-",""); }
  /// <summary>
  /// 0 means the WMI query returned no operating system instance.
  /// </summary>
  public static uint ProductType() { var o=First(@"root\CIMV2","SELECT ProductType FROM Win32_OperatingSystem"); return o==null?0:Convert.ToUInt32(o["ProductType"]); }

  public static readonly bool UnsignedTestBuild=false;

  public static bool SignatureValid(string path)
  {
    var file = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = path };
    // pFile is an IntPtr, so the file info is marshaled into unmanaged memory. The finally block
    // frees the marshaled path string with DestroyStructure and then frees the buffer.
    IntPtr fileBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(file));
    try
    {
      Marshal.StructureToPtr(file, fileBuffer, false);
      var data = new WINTRUST_DATA { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)), dwUIChoice = 2, fdwRevocationChecks = 1, dwUnionChoice = 1, pFile = fileBuffer, dwStateAction = 1, dwProvFlags = 0x80 };
      var policy = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
      int result = WinVerifyTrust(IntPtr.Zero, ref policy, ref data);
      // The second call reuses the same data with the state action changed, to close the
      // verification state the first call opened. Its result is ignored, and only the first result
      // decides validity.
      data.dwStateAction = 2;
      WinVerifyTrust(IntPtr.Zero, ref policy, ref data);
      return result == 0;
    }
    finally { Marshal.DestroyStructure(fileBuffer, typeof(WINTRUST_FILE_INFO)); Marshal.FreeHGlobal(fileBuffer); }
  }
  public static bool SignedByGartavo(string path)
  {
    if (!File.Exists(path) || !SignatureValid(path)) return false;
    // Each pattern must match a whole subject entry, bounded by the start or by ", " on the left
    // and by a comma or the end on the right. CreateFromSignedFile throws CryptographicException
    // when no signer certificate can be read, which counts as not signed.
    try { using (var c=new X509Certificate2(X509Certificate.CreateFromSignedFile(path))) { var s=c.Subject; return Regex.IsMatch(s,@"(^|, )O="+Regex.Escape(Organization)+@"(,|$)") && Regex.IsMatch(s,@"(^|, )SERIALNUMBER="+Registration+@"(,|$)"); } }
    catch(CryptographicException) { return false; }
  }
  public static void AssertSignedPayload(string path)
  {
    if(!File.Exists(path)) throw new GatewayException("Payload file is missing: "+path);
    if(SignedByGartavo(path)) return;
    // With this flag false, any payload that fails the signer check reaches the throw.
    if(UnsignedTestBuild) return;
    throw new GatewayException("A valid Authenticode signature of "+Organization+" is required: "+Path.GetFileName(path)+". Unsigned or test payloads cannot be installed.");
  }

  public static X509Certificate2 MachineCertificate(string thumbprint)
  {
    // Spaces are stripped and letters uppercased first, so a thumbprint pasted in spaced lowercase
    // hex still passes the 40-hex check and the lookup.
    thumbprint=(thumbprint??"").Replace(" ","").ToUpperInvariant();
    if(!Regex.IsMatch(thumbprint,@"^[0-9A-F]{40}$")) throw new GatewayException("Choose an installed TLS certificate (40-hex thumbprint).");
    var store=new X509Store(StoreName.My,StoreLocation.LocalMachine); store.Open(OpenFlags.ReadOnly);
    try { var f=store.Certificates.Find(X509FindType.FindByThumbprint,thumbprint,false); if(f.Count==0) throw new GatewayException("Certificate "+thumbprint+" is not in LocalMachine\\My."); return f[0]; }
    finally { store.Close(); }
  }
  public static List<X509Certificate2> UsableCertificates()
  {
    var store=new X509Store(StoreName.My,StoreLocation.LocalMachine); store.Open(OpenFlags.ReadOnly);
    // The filter keeps certificates with a private key whose NotAfter is still in the future,
    // ordered by subject for display.
    try { return store.Certificates.Cast<X509Certificate2>().Where(c=>c.HasPrivateKey && c.NotAfter>DateTime.Now).OrderBy(c=>c.Subject).ToList(); }
    finally { store.Close(); }
  }
  public static List<string> DnsNames(X509Certificate2 c)
  {
    var names=new List<string>();
    // This OID is the subject alternative name extension. Its text form is read line by line for
    // DNS and IP entries.
    foreach(X509Extension e in c.Extensions)
      if(e.Oid.Value=="2.5.29.17")
        foreach(var part in e.Format(true).Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries)) {
        var m=Regex.Match(part.Trim(),@"^(DNS Name|DNS)\s*[=:]\s*(.+)$",RegexOptions.IgnoreCase); if(m.Success) names.Add(m.Groups[2].Value.Trim());
        m=Regex.Match(part.Trim(),@"^(IP Address)\s*[=:]\s*(.+)$",RegexOptions.IgnoreCase); if(m.Success) names.Add(m.Groups[2].Value.Trim());
      }
    // When there are no SAN entries, the subject's DNS name is the single fallback.
    if(names.Count==0) { var dns=c.GetNameInfo(X509NameType.DnsName,false); if(!string.IsNullOrEmpty(dns)) names.Add(dns); }
    return names;
  }
  public static string ValidateServerChain(X509Certificate2 leaf,IEnumerable<X509Certificate2> extra,string failurePrefix)
  {
    using(var chain=new X509Chain())
    {
      // Revocation is checked online for every element except the root, with a 15-second limit for
      // fetching lists. The certificate must also allow server authentication.
      chain.ChainPolicy.RevocationMode=X509RevocationMode.Online;
      chain.ChainPolicy.RevocationFlag=X509RevocationFlag.ExcludeRoot;
      chain.ChainPolicy.UrlRetrievalTimeout=TimeSpan.FromSeconds(15);
      chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
      if(extra!=null) foreach(var c in extra) chain.ChainPolicy.ExtraStore.Add(c);
      if(!chain.Build(leaf))
      {
        // If the only failures are that revocation could not be checked,
        // return a warning instead of failing.
        var flags=chain.ChainStatus.Select(x=>x.Status).ToList();
        foreach(var element in chain.ChainElements) foreach(var s in element.ChainElementStatus) flags.Add(s.Status);
        // Each collected status may contain only the revocation-unknown and offline bits. Any
        // other bit, such as untrusted root or expired, goes on to the throw.
        if(flags.Count>0 && flags.All(st=>(st & ~(X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation))==0))
          return "Warning: the certificate's revocation list could not be checked (no internet access from this server). The chain itself is valid and trusted.";
        // The message lists only the chain-level statuses, not the per-element ones.
        throw new GatewayException(failurePrefix+string.Join(", ",chain.ChainStatus.Select(x=>x.Status.ToString())));
      }
      // Null means the chain built cleanly. A string is a warning for the caller to show.
      return null;
    }
  }
  public static string AssertGatewayCertificate(X509Certificate2 c,string dnsName)
  {
    IPAddress ip; if(string.IsNullOrEmpty(dnsName) || IPAddress.TryParse(dnsName,out ip) || !Regex.IsMatch(dnsName,@"^[a-zA-Z0-9](?:[a-zA-Z0-9.-]*\.)[a-zA-Z]{2,63}$") ) throw new GatewayException("Use the gateway certificate DNS name, not a numeric IP or localhost.");
    // Subject equal to Issuer is treated as self-signed and rejected. The certificate must also be
    // inside its validity window now.
    if(c==null || !c.HasPrivateKey || c.NotAfter<=DateTime.Now || c.NotBefore>DateTime.Now || c.Subject==c.Issuer) throw new GatewayException("A current CA-issued TLS certificate with a private key is required.");
    bool dnsMatch=false;
    // A * covers exactly one label. For example, *.example.com becomes ^[^.]+\.example\.com$,
    // which matches gw.example.com but not a.b.example.com.
    foreach(var name in DnsNames(c)) { var pattern="^"+Regex.Escape(name).Replace(@"\*","[^.]+")+"$"; if(Regex.IsMatch(dnsName,pattern,RegexOptions.IgnoreCase)) dnsMatch=true; }
    if(!dnsMatch) throw new GatewayException("Gateway DNS name does not match the certificate SAN.");
    return ValidateServerChain(c,null,"TLS chain, server-auth usage or revocation validation failed: ");
  }

  public static bool TcpOpen(string host, int port, int timeoutMs)
  {
    // A timeout makes Wait return false. A refused connection or a bad host surfaces from Wait as
    // an exception, which is caught and also reported as false.
    try { using (var c = new TcpClient()) { var task = c.ConnectAsync(host, port); return task.Wait(timeoutMs) && c.Connected; } }
    catch { return false; }
  }
  public static string NormalizeIp(string text)
  {
    IPAddress ip; if (!IPAddress.TryParse(text.Trim(), out ip)) throw new GatewayException("Invalid IP address: " + text);
    if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4(); return ip.ToString();
  }
}
