/*
 * Xunit facts that open the real window through Window, click its side bar, buttons and links as a
 * user would, and pump the message queue until the expected text or dialog appears. They then
 * check the page titles, the Details text, the dialogs the timer answered and the host file. Each
 * test makes its own Window, so each starts from a fresh copy of windows-host.json that Dispose
 * deletes.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    [Fact]
    public void TheSideBarOpensEachOfTheFivePages()
    {
        // Open returns the Window itself, so the using block closes the form and removes the host
        // copy.
        using (Window w = new Window().Open())
        {
            string[] pages = { "Start", "Connection files", "Settings", "Certificates", "Maintenance" };
            Assert.Equal(pages, w.All().OfType<NavItem>().Select(n => n.Title).ToArray());
            // Going from the last page back to the first means each click leaves the page shown
            // before it.
            foreach (string page in pages.Reverse())
            {
                w.Nav(page).PerformClick();
                // The short pump lets the click's page change settle before Texts reads the
                // PagePanel labels.
                Window.Pump(50);
                // Texts lists the page header first, so First() is the page title.
                Assert.Equal(page, w.Texts.First());
                Assert.True(w.Nav(page).Selected);
            }
        }
    }

    [Fact]
    public void SettingUpWithoutACertificateAsksForOneFirst()
    {
        using (Window w = new Window().Open())
        {
            // The next-step card shows up only once the window's work has come back through the
            // message queue, so the test pumps until it appears.
            Assert.True(Window.PumpUntil(() => w.Texts.Contains("Next step: set up the gateway")));
            w.Button("Set up the gateway").PerformClick();
            // The Window timer answers each dialog with OK and records its accessible name, then a
            // blank line, then its description.
            Assert.True(Window.PumpUntil(() => w.Dialogs.Count > 0));
            Assert.StartsWith("Pick your certificate first", w.Dialogs[0]);
            Assert.Equal("Start", w.Texts.First());
        }
    }

    [Fact]
    public void Step3AddsAComputerAndRefusesABadName()
    {
        using (Window w = new Window().Open())
        {
            Assert.True(Window.PumpUntil(() => w.Texts.Contains("Next step: set up the gateway")));
            ListBox computers = w.All().OfType<ListBox>().Single(l => l.AccessibleName == "Computers");
            w.Field("Computer name").Text = "pc07.office.example.com";
            w.Button("Add").PerformClick();
            Assert.Equal(new[] { "pc07.office.example.com" }, computers.Items.Cast<string>());
            // A name that is added clears the field for the next one.
            Assert.Equal("", w.Field("Computer name").Text);
            w.Field("Computer name").Text = "bad name";
            w.Button("Add").PerformClick();
            Assert.True(Window.PumpUntil(() => w.Dialogs.Count == 1));
            Assert.StartsWith("Check the computer name", w.Dialogs[0]);
            // The refused name leaves the list as it was.
            Assert.Equal(new[] { "pc07.office.example.com" }, computers.Items.Cast<string>());
            // With no policy yet, only Set up the gateway saves the list.
            w.Button("Save computer list only").PerformClick();
            Assert.True(Window.PumpUntil(() => w.Dialogs.Count == 2));
            Assert.StartsWith("Set up the gateway first", w.Dialogs[1]);
        }
    }

    [Fact]
    public void AnOperationWritesItsLinesAndDoneToTheDetails()
    {
        using (Window w = new Window().Open())
        {
            w.Nav("Maintenance").PerformClick();
            w.Button("Run maintenance now").PerformClick();
            // Mono does not keep one order between the worker's BeginInvoke and the await's way back,
            // so its last line may come after "Done."; the test waits for both.
            Assert.True(Window.PumpUntil(() => w.Details.Contains("Done.") && w.Details.Contains("nothing to do.") || w.Details.Contains("ERROR")), w.Details);
            // Splitting on '\n' and trimming each line also drops any '\r'.
            string[] lines = w.Details.Trim().Split('\n').Select(l => l.Trim()).ToArray();
            Assert.True(lines.Length >= 3, w.Details);
            // The third line from the end is the operation's heading after a bracketed time made
            // of digits and colons.
            Assert.Matches(@"^\[[0-9:]+\] Run maintenance$", lines[lines.Length - 3]);
            // Sorting the last two lines lets either arrival order pass.
            Assert.Equal(new[] { "Done.", "No gateway policy; nothing to do." }, lines.Skip(lines.Length - 2).OrderBy(l => l));
            Assert.True(w.Button("Run maintenance now").Enabled);
        }
    }

    [Fact]
    public void TheDetailsPanelClearsHidesAndShows()
    {
        using (Window w = new Window().Open())
        {
            w.Nav("Maintenance").PerformClick();
            w.Button("Run maintenance now").PerformClick();
            // The run must finish first, so Clear has text to remove.
            Assert.True(Window.PumpUntil(() => w.Details.Contains("Done.") && w.Details.Contains("nothing to do.")), w.Details);
            // Link calls the LinkLabel's protected OnLinkClicked through reflection.
            w.Link("Show details");
            Assert.True(w.Field("Details").Visible);
            w.Link("Clear");
            Assert.Equal("", w.Details);
            w.Link("Hide");
            Assert.False(w.Field("Details").Visible);
            w.Link("Show details");
            Assert.True(w.Field("Details").Visible);
        }
    }

    [Fact]
    public void RollBackWithNoBackupSaysSoAndChangesNothing()
    {
        using (Window w = new Window().Open())
        {
            string before = File.ReadAllText(w.HostFile);
            w.Nav("Maintenance").PerformClick();
            w.Button("Roll back to selected backup…").PerformClick();
            Assert.True(Window.PumpUntil(() => w.Dialogs.Count > 0));
            Assert.StartsWith("No backup selected", w.Dialogs[0]);
            // A single dialog shows that no rollback prompt came after the warning.
            Assert.Equal(1, w.Dialogs.Count);
            Assert.DoesNotContain("Roll back", w.Details);
            Assert.Equal(before, File.ReadAllText(w.HostFile));
        }
    }
}
