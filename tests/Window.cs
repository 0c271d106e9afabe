using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The program's window as a user meets it: started as the program starts it, driven by its own
/// buttons, on a Windows host file that each test may change.
/// </summary>
internal sealed class Window : IDisposable
{
    public readonly string HostFile = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N") + ".json");
    public readonly List<string> Dialogs = new List<string>();
    public GatewayManager Form;
    readonly System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 50 };

    public Window()
    {
        // The window's awaits come back through its message queue, as under Application.Run.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "windows-host.json"), HostFile);
        Environment.SetEnvironmentVariable("OTCRED_WINDOWS_HOST", HostFile);
        // Every dialog the program opens is read and answered with its first button.
        answer.Tick += (s, e) =>
        {
            foreach (UiDialog d in Application.OpenForms.OfType<UiDialog>().ToList())
            {
                Dialogs.Add(d.AccessibleName + "\n\n" + d.AccessibleDescription);
                d.DialogResult = DialogResult.OK;
            }
        };
        answer.Start();
    }

    public Window Open()
    {
        Form = (GatewayManager)Activator.CreateInstance(typeof(GatewayManager), true);
        Form.Show();
        Pump(300);
        return Form == null ? null : this;
    }

    public static void Pump(int milliseconds)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.UtcNow < end);
    }

    public static bool PumpUntil(Func<bool> done, int seconds = 30)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    public IEnumerable<Control> All(Control root = null)
    {
        foreach (Control c in (root ?? Form).Controls)
        {
            yield return c;
            foreach (Control child in All(c)) yield return child;
        }
    }

    public NavItem Nav(string title) { return All().OfType<NavItem>().Single(n => n.Title == title); }

    public Button Button(string text) { return All().OfType<UiButton>().First(b => b.Text == text && b.Visible); }

    public string Details { get { return Field("Details").Text; } }

    /// <summary>Clicks a link, as the mouse does.</summary>
    public void Link(string text)
    {
        LinkLabel link = All().OfType<LinkLabel>().Single(l => l.Text == text && l.Visible);
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
    }

    public TextBox Field(string name) { return All().OfType<TextBox>().Single(t => t.AccessibleName == name); }

    public string Pill { get { return All().OfType<Pill>().Single().Text; } }

    /// <summary>The titles on the page now shown: its header and its cards.</summary>
    public List<string> Texts { get { return All(All().OfType<PagePanel>().Single()).OfType<Label>().Select(l => l.Text).ToList(); } }

    public void ChangeHost(string from, string to)
    {
        string text = File.ReadAllText(HostFile);
        Assert.Contains(from, text);
        File.WriteAllText(HostFile, text.Replace(from, to));
    }

    /// <summary>Runs the program itself, as the command line does.</summary>
    public static int Program(string arguments, out string output)
    {
        var start = new ProcessStartInfo(Environment.OSVersion.Platform == PlatformID.Win32NT ? typeof(GatewayManager).Assembly.Location : "mono",
            (Environment.OSVersion.Platform == PlatformID.Win32NT ? "" : "\"" + typeof(GatewayManager).Assembly.Location + "\" ") + arguments)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process p = Process.Start(start))
        {
            output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(120000), "the program did not end");
            return p.ExitCode;
        }
    }

    public void Dispose()
    {
        // Dialogs are still answered while the form closes, such as its "A task is still running".
        if (Form != null && !Form.IsDisposed) { Form.Close(); Form.Dispose(); }
        answer.Dispose();
        File.Delete(HostFile);
    }
}

/// <summary>A file of the host's, such as the policy, in place for one test; Dispose takes it away, with its folder if the test made it.</summary>
internal sealed class Placed : IDisposable
{
    readonly string path, madeFolder;

    public Placed(string path, string text)
    {
        this.path = path;
        string folder = Path.GetDirectoryName(path);
        if (!Directory.Exists(folder)) madeFolder = folder;
        Directory.CreateDirectory(folder);
        File.WriteAllText(path, text);
    }

    public void Dispose()
    {
        File.Delete(path);
        if (madeFolder != null) Directory.Delete(madeFolder, true);
    }
}
