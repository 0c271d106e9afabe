/*
 * Starts the gateway manager as either a headless command or a window. Main checks the
 * command-line arguments in a fixed order: maintenance, update payload, unattended install, self
 * test, then the interactive form, and returns the chosen mode's result as the process exit code.
 * Preview mode builds the form, optionally opens a page, dialog, log details or card, and saves a
 * screenshot to the file named in the second argument. Each headless mode writes its messages
 * through a local log closure that writes to a file under a protected folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;

internal sealed partial class GatewayManager : Form, IMessageFilter {
 private const string GuideUrl = "https://docs.gateway-vendor.example/gateway-guide";
 /// <summary>
 /// Starts with two newlines so that, when appended to the setup confirmation text, it becomes its
 /// own paragraph.
 /// </summary>
 private const string Recovery = "\n\nBefore you continue, make sure you can still sign in to this server without the gateway: at its console, or with an administrator password over a direct connection.";
 private const int SetupListAll = 10;
 /// <summary>
 /// Each row holds a page name, a caption, and a single private-use character as its third column.
 /// </summary>
 private static readonly string[,] PageList = {
  {"Start","Set up this gateway","\uE80F"},{"Connection files","Files people connect with","\uE8A5"},
  {"Settings","Advanced gateway settings","\uE713"},{"Certificates","The gateway's TLS certificate","\uEB95"},
  {"Maintenance","Updates, logs and roll back","\uE90F"}};
 /// <summary>
 /// Set only in Main; scaleForced becomes true only when preview supplies a valid scale, which then
 /// overrides the DPI-derived one.
 /// </summary>
 private static bool preview = false;
 private static bool scaleForced = false;

 [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
 [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr window, IntPtr dc, uint flags);

 private readonly List<Button> actions;
 private readonly Dictionary<string, NavItem> nav;
 private readonly TextBox output;
 private readonly Label activity; private readonly Label computerName;
 private readonly Label computerCaption; private readonly Pill statusPill;
 private readonly ProgressBar progress; private readonly Panel progressHost;
 private readonly LinkLabel detailsLink; private readonly Panel detailsPanel;
 private readonly Panel side;
 private readonly Panel topBar;
 private readonly FlowLayoutPanel pages; private readonly Panel viewport;
 private readonly ThinScrollBar pageBar; private readonly ThinScrollBar logBar;
 private readonly System.Windows.Forms.Timer smooth, poll;
 private int scrollY, scrollTarget;
 private readonly HashSet<Control> focusHooked;
 private PictureBox brandPicture;
 private string currentPage;
 private GatewayState state;
 private UpdateOffer offer; private bool offerChecked; private string offerError;
 private bool busy, checking, compact, compactApplied;
 private readonly TextBox fqdn, backend, user, clients;
 private readonly CheckBox restrict, signRdp;
 private readonly ComboBox certificates, backups, wizCerts;
 private readonly ComboBox wizName, cfComputer;
 private readonly ListBox wizComputers;
 private readonly TextBox wizComputerInput;
 private readonly TextBox cfName;
 private readonly FlowLayoutPanel deviceOptions;
 private List<X509Certificate2> wizCertList;
 private readonly Dictionary<string, CheckBox> redirect;
 private readonly DataGridView profiles;
 private List<X509Certificate2> certificateList;
 private readonly string packageDirectory;
 private static string windowsVersion;
 private string installedGateway;
 private bool nameEdited, selecting;

 protected override CreateParams CreateParams {
  get { CreateParams p = base.CreateParams; p.ExStyle |= 0x02000000; return p; }  // WS_EX_COMPOSITED
 }

 [STAThread]
 private static int Main(string[] args){
  // Lets the operating system choose the TLS versions used by web requests in this process.
  ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
  // The headless modes return before visual styles, the admin check below and any window are set
  // up.
  if (args.Length >= 1 && args[0] == "--maintenance") return RunMaintenance();
  if (args.Length >= 1 && args[0] == "--update-payload") return RunUpdatePayload();
  if (args.Length >= 2 && args[0] == "--install") return RunInstall(args[1]);
  if (args.Length >= 2 && args[0] == "--selftest") return SelfTest(args[1], args.Length > 2 ? args[2] : null);
  Application.EnableVisualStyles();
  Application.SetCompatibleTextRenderingDefault(false);
  preview = args.Length >= 2 && args[0] == "--preview";
  // Without elevation no form is built; the scale is taken from screen DPI so the error dialog is
  // sized correctly, for example 144 DPI gives 1.5, and anything under 96 DPI stays at 1.
  if (!preview && !Sys.IsAdmin()){
   using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) Ui.Scale = Math.Max(1f, g.DpiX / 96f);
   UiDialog.Show(null, "Run RD Gateway Manager as administrator", "Right-click OT Cred RD Gateway Manager and choose Run as administrator.", UiDialog.Tone.Error, "Close", null);
   return 1;
  }
  float scale;
  // Preview arguments are positional: output file, page, mode, WIDTHxHEIGHT, scale, theme,
  // comma-separated flags. The scale is parsed with the invariant culture so "1.5" works in any
  // locale, and values outside 1 to 3 are ignored.
  if (preview && args.Length > 5 && float.TryParse(args[5], NumberStyles.Float, CultureInfo.InvariantCulture, out scale) && scale >= 1f && scale <= 3f){
   Ui.Scale = Ui.FontScale = scale;
   scaleForced = true;
  }
  if (preview && args.Length > 6){
   // Any theme word other than dark or contrast falls back to Light.
   Ui.Forced = (Ui.Theme?)(args[6] == "dark" ? Ui.Theme.Dark : args[6] == "contrast" ? Ui.Theme.Contrast : Ui.Theme.Light);
   Ui.ApplyTheme();
  }
  using (GatewayManager manager = new GatewayManager()){
   if (preview){
    string[] flags = args.Length > 7 ? args[7].Split(',') : new string[0];
    if (flags.Contains("demo")) manager.LoadDemo();
    if (args.Length > 4){
     string[] size = args[4].Split('x');
     int width, height;
     // "1280x800" splits into 1280 and 800. MinimumSize is cleared first so that small sizes are
     // not clamped upward, and a malformed value keeps the default size.
     if (size.Length == 2 && int.TryParse(size[0], out width) && int.TryParse(size[1], out height)){
      manager.MinimumSize = Size.Empty;
      manager.Size = new Size(width, height);
     }
    }
    manager.Show();
    if (args.Length > 2) manager.ShowPage(args[2]);
    // Pumps pending layout and paint messages so the page is drawn before anything is captured.
    Application.DoEvents();
    // Dialog modes capture only the dialog and exit with 0; the main window capture further down
    // is skipped.
    if (args.Length > 3 && args[3].StartsWith("dialog-")){
     TextBox answer;
     Form dialog;
     if (args[3] == "dialog-ask"){
      dialog = manager.BuildAsk("Certificate password", "Password of this certificate file. It is not saved.", "", true, out answer);
     } else if (args[3] == "dialog-setup"){
      string[] roles = { "Remote Desktop Gateway", "Remote Desktop Services", "Web Server (IIS)", "RPC over HTTP Proxy", "Network Policy and Access Services", "Remote Server Administration Tools" };
      // Six main roles plus 29 numbered parts give 35 entries, enough to exercise a long feature
      // list in the dialog.
      List<GatewayOperations.RoleFeature> features = roles
       .Select(n => new GatewayOperations.RoleFeature { Name = n, Main = true })
       .Concat(Enumerable.Range(1, 29).Select(i => new GatewayOperations.RoleFeature { Name = "Part " + i }))
       .ToList();
      string title, text;
      Split(SetupText("rdg01.example.com", new List<string> { "pc01" }, features, true, "example.com", false) + Recovery, out title, out text);
      dialog = UiDialog.Create(title, text, UiDialog.Tone.Question, "Set up the gateway", "Cancel");
     } else {
      // Any other mode starting with "dialog-" shows this stop-file confirmation.
      dialog = UiDialog.Create("Stop this connection file?", "Alex - laptop › pc01\n\nIt stops working at once and cannot be turned on again. Create a new file if someone still needs access.", UiDialog.Tone.Danger, "Stop file", "Cancel");
     }
     dialog.StartPosition = FormStartPosition.Manual;
     dialog.Location = new Point(40, 40);
     dialog.Show();
     Application.DoEvents();
     using (Bitmap shot = new Bitmap(dialog.Width, dialog.Height)){
      dialog.DrawToBitmap(shot, new Rectangle(Point.Empty, dialog.Size));
      shot.Save(args[1]);
     }
     dialog.Close();
     manager.Close();
     return 0;
    }
    if (args.Length > 3 && args[3] == "details"){
     manager.ShowDetails(true);
     manager.Write("[12:00:00] Check for update");
     manager.Write("OT Cred RD Gateway " + GatewayUpdate.InstalledVersion.ToString(4) + " is up to date.");
     manager.Write("Done.");
     manager.SetActivity("✓  Check for update: done.", Ui.Green);
     Application.DoEvents();
    }
    if (args.Length > 3 && args[3] == "bottom"){
     // Asks ScrollTo for the largest possible offset with its second argument false, then keeps
     // waking the page scroll bar for about 750 ms (25 × 30 ms) while pumping messages.
     manager.ScrollTo(int.MaxValue, false);
     for (int i = 0; i < 25; i++){
      manager.pageBar.Wake();
      Thread.Sleep(30);
      Application.DoEvents();
     }
    }
    CardPanel card = null;
    // Picks the first card that holds a label whose text exactly matches the name after "card:".
    // If none matches, the message goes to standard error and the exit code is 2.
    if (args.Length > 3 && args[3].StartsWith("card:")){
     string title = args[3].Substring(5);
     card = manager.pages.Controls.OfType<CardPanel>().FirstOrDefault(c => c.Controls.OfType<Label>().Any(l => l.Text == title));
     if (card == null){
      Console.Error.WriteLine("No card titled " + title);
      manager.Close();
      return 2;
     }
     manager.ScrollTo(card.Top - Ui.S(16), false);
     Application.DoEvents();
    }
    // Clearing the active control leaves no control focused in the capture.
    manager.ActiveControl = null;
    Application.DoEvents();
    using (Bitmap shot = new Bitmap(manager.Width, manager.Height)){
     using (Graphics g = Graphics.FromImage(shot)){
      IntPtr dc = g.GetHdc();
      // The device context must be released before the Graphics is used again, so the DrawToBitmap
      // fallback runs only after ReleaseHdc.
      bool printed = PrintWindow(manager.Handle, dc, 2);  // PW_RENDERFULLCONTENT
      g.ReleaseHdc(dc);
      if (!printed) manager.DrawToBitmap(shot, new Rectangle(Point.Empty, manager.Size));
     }
     // Left and Top are screen coordinates of the window, so subtracting them maps screen points
     // into the window bitmap. For example, a window at (100,100) with its client origin at
     // (108,131) crops from (8,31).
     Point origin = manager.PointToScreen(Point.Empty);
     Rectangle area;
     if (card != null){
      Rectangle bounds = card.RectangleToScreen(card.ClientRectangle);
      // Adds a margin of 14 scaled pixels around the card, then clips the result to the visible
      // viewport.
      bounds.Inflate(Ui.S(14), Ui.S(14));
      bounds.Intersect(manager.viewport.RectangleToScreen(manager.viewport.ClientRectangle));
      area = new Rectangle(bounds.X - manager.Left, bounds.Y - manager.Top, bounds.Width, bounds.Height);
     } else if (flags.Contains("client")){
      area = new Rectangle(origin.X - manager.Left, origin.Y - manager.Top, manager.ClientSize.Width, manager.ClientSize.Height);
     } else {
      area = new Rectangle(Point.Empty, shot.Size);
     }
     using (Bitmap cut = shot.Clone(area, shot.PixelFormat)) cut.Save(args[1]);
    }
    manager.Close();
    return 0;
   }
   // Only the normal interactive mode reaches the message loop; the using block disposes the form
   // afterwards.
   Application.Run(manager);
  }
  return 0;
 }

 private static string ExeDirectory { get { return AppDomain.CurrentDomain.BaseDirectory; } }

 /// <summary>
 /// Prefers a Payload subfolder beside the executable and otherwise uses the executable's own
 /// folder.
 /// </summary>
 private static string FindPackage(){
  string payload = Path.Combine(ExeDirectory, "Payload");
  return Directory.Exists(payload) ? payload : ExeDirectory;
 }

 /// <summary>
 /// Maintenance and the update step are tried independently. A maintenance failure sets exit code 1
 /// but the update is still attempted, while update errors are only logged. Lines are buffered in
 /// memory and appended in one call at the end, and a failed write is silently dropped.
 /// </summary>
 private static int RunMaintenance(){
  List<string> lines = new List<string>();
  int result = 0;
  Action<string> log = s => lines.Add(DateTime.Now.ToString("s") + "  " + s);
  try { new GatewayOperations(log, FindPackage()).Maintenance(); }
  catch (Exception e){ log("ERROR: " + e.Message); result = 1; }
  try {
   if (GatewayUpdate.AutoUpdateEnabled) log(GatewayUpdate.Install(true, true, log));
   else log("Automatic updates are off (Maintenance page or HKLM\\SOFTWARE\\RaldeDex\\RDGateway\\AutoUpdate).");
  } catch (Exception e){ log("Update: " + e.Message); }
  try {
   Sys.ProtectFolder(Sys.StateRoot);
   File.AppendAllLines(Path.Combine(Sys.StateRoot, "maintenance.log"), lines);
  } catch { }
  return result;
 }

 private static int RunUpdatePayload(){
  string logPath = null;
  // The log file is named on the first message, one stamped file per run, and write errors are
  // swallowed so logging cannot abort the update.
  Action<string> log = s => {
   try {
    if (logPath == null){
     Sys.ProtectFolder(GatewayUpdate.UpdateRoot);
     logPath = Path.Combine(GatewayUpdate.UpdateRoot, "update-payload-" + Sys.Stamp() + ".log");
    }
    File.AppendAllText(logPath, DateTime.Now.ToString("s") + "  " + s + Environment.NewLine);
   } catch { }
  };
  try {
   Sys.AssertAdmin();
   // Excludes this process by id, since it may carry the same file name as the installed manager.
   int self = Process.GetCurrentProcess().Id;
   // Wait up to two minutes for the installed manager to close.
   for (int i = 0; i < 120; i++){
    bool running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Sys.InstalledManager)).Any(p => {
     // Processes whose main module cannot be read count as not running.
     try { return p.Id != self && string.Equals(p.MainModule.FileName, Sys.InstalledManager, StringComparison.OrdinalIgnoreCase); }
     catch { return false; }
    });
    // If the manager is still running after all 120 attempts, the loop ends anyway and the update
    // goes ahead.
    if (!running) break;
    Thread.Sleep(1000);
   }
   // When no installed gateway is found, the run ends with exit code 0 after logging.
   if (!GatewayOperations.PolicyExists){
    log("No installed gateway; the setup files were updated, nothing else to do.");
    return 0;
   }
   new GatewayOperations(log, FindPackage()).UpdatePayload(true);
   log("Update finished. Version " + GatewayUpdate.InstalledVersion.ToString(4) + ".");
   return 0;
  } catch (Exception e){
   log("ERROR: " + e.Message);
   return 1;
  }
 }

 /// <summary>
 /// Exit codes are 2 for an unreadable settings file, 3010 when the error message asks for a
 /// restart, 1 for other failures and 0 on success. Settings are saved only after Install and
 /// Activate both succeed.
 /// </summary>
 private static int RunInstall(string settingsPath){
  string logPath = null;
  Action<string> log = s => {
   try {
    if (logPath == null){
     Sys.ProtectFolder(Sys.StateRoot);
     logPath = Path.Combine(Sys.StateRoot, "install-" + Sys.Stamp() + ".log");
    }
    File.AppendAllText(logPath, DateTime.Now.ToString("s") + "  " + s + Environment.NewLine);
   } catch { }
  };
  Dictionary<string, object> values;
  // Relative paths resolve against the current directory, but the log messages show the argument
  // as it was given.
  try { values = Sys.ReadJson(Path.GetFullPath(settingsPath)); }
  catch (Exception e){
   log("ERROR: settings file " + settingsPath + ": " + e.Message);
   return 2;
  }
  try {
   Sys.AssertAdmin();
   GatewaySettings settings = GatewaySettings.FromDictionary(values);
   GatewayOperations operations = new GatewayOperations(log, FindPackage());
   log("Unattended install from " + settingsPath);
   operations.Install(settings, true);
   operations.Activate(settings);
   settings.Save();
   string rdpFile = Sys.Str(values, "RdpFile");
   // The connection file is optional, and an empty value skips it. RdpMode "ShortLived" (in any
   // letter case) passes false, while anything else, including a missing value, passes true.
   // SignRdp defaults to true.
   if (rdpFile != "")
    operations.GenerateRdp(settings, rdpFile, !string.Equals(Sys.Str(values, "RdpMode"), "ShortLived", StringComparison.OrdinalIgnoreCase), Sys.Bool(values, "SignRdp", true));
   log("Unattended install finished.");
   return 0;
  } catch (Exception e){
   log("ERROR: " + e.Message);
   // 3010 is the standard Windows code for success with a restart required.
   return e.Message.Contains("Windows must restart") ? 3010 : 1;
  }
 }
}
