using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

public class UpdateTests
{
    const string Key = @"SOFTWARE\RaldeDex\RDGateway";

    /// <summary>The update portal stand-in on a free port, serving a folder of its own, with the registry's UpdateServer pointing at it until Dispose.</summary>
    sealed class Portal : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly Process server;
        readonly object before;

        public Portal()
        {
            Directory.CreateDirectory(Folder);
            // Port 0 lets the system pick a free port, which is read back and released before the
            // portal binds it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string portal = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal.py");
            server = Process.Start(new ProcessStartInfo("python3", "\"" + portal + "\" \"" + Folder + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Reading one line of output waits for the portal to start before the registry points
            // at it.
            server.StandardOutput.ReadLine();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            {
                // This keeps the previous value, or null when there was none, so that Dispose can
                // put it back or delete the value.
                before = key.GetValue("UpdateServer");
                key.SetValue("UpdateServer", "http://127.0.0.1:" + port);
            }
        }

        /// <summary>Stops the portal and returns the requests it logged.</summary>
        public string Stop()
        {
            // Kill is skipped once the process has exited, so Stop can run twice, as it does when
            // Dispose follows an explicit Stop; the second ReadToEnd then gives an empty string.
            if (!server.HasExited) server.Kill();
            return server.StandardError.ReadToEnd();
        }

        public void Dispose()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
                if (before == null) key.DeleteValue("UpdateServer", false); else key.SetValue("UpdateServer", before);
            Stop();
            Directory.Delete(Folder, true);
        }
    }

    [Fact]
    public void TheCheckFollowsWhatThePortalOffers()
    {
        using (Portal portal = new Portal())
        {
            string installed = GatewayUpdate.InstalledVersion.ToString(4);
            Assert.Equal("No OT Cred RD Gateway update is published. Installed: " + installed + ".", GatewayUpdate.Check());

            // The installers are zero bytes of a chosen length; the 6000 bytes come back below as
            // the offer's Size.
            File.WriteAllBytes(Path.Combine(portal.Folder, "OTCredRDGatewaySetup-" + installed + "-x64.exe"), new byte[5000]);
            Assert.Equal("OT Cred RD Gateway " + installed + " is up to date.", GatewayUpdate.Check());

            File.WriteAllBytes(Path.Combine(portal.Folder, "OTCredRDGatewaySetup-9.1.0.0-x64.exe"), new byte[6000]);
            Assert.Equal("Update available: 9.1.0.0 (installed " + installed + ").", GatewayUpdate.Check());
            UpdateOffer offer = GatewayUpdate.FetchOffer();
            Assert.Equal(6000, offer.Size);

            // Once this file is added, FetchOffer must refuse with the same message that is used
            // for a name that does not match its version.
            File.WriteAllBytes(Path.Combine(portal.Folder, "OTCredSetup-9.2.0.0-x64.exe"), new byte[6000]);
            GatewayException refused = Assert.Throws<GatewayException>(() => GatewayUpdate.FetchOffer());
            Assert.Equal("Update file name does not match its version.", refused.Message);
        }
    }

    [Fact]
    public void AnOfferNamesTheInstallerAsPublished()
    {
        // Any 64 hex digits do as the SHA-256 here; the assertions look only at the file name and
        // the version.
        string sha = new string('b', 64);
        string offer = "{\"platform\":\"rdgateway\",\"version\":\"2.2.0.1\",\"file\":\"OTCredRDGatewaySetup-2.2.0.1-x64.exe\","
            + "\"url\":\"/download/OTCredRDGatewaySetup-2.2.0.1-x64.exe\",\"size\":70000,\"sha256\":\"" + sha + "\"}";
        UpdateOffer parsed = GatewayUpdate.ParseOffer(offer);
        Assert.Equal("OTCredRDGatewaySetup-2.2.0.1-x64.exe", parsed.File);
        Assert.Equal(new Version(2, 2, 0, 1), parsed.Version);
        GatewayException refused = Assert.Throws<GatewayException>(() =>
            GatewayUpdate.ParseOffer(offer.Replace("\"file\":\"OTCredRDGatewaySetup-2.2.0.1", "\"file\":\"OTCredRDGatewaySetup-2.2.0.2")));
        Assert.Equal("Update file name does not match its version.", refused.Message);
    }

    [Fact]
    public void AutomaticUpdatesTurnOffAfterAskingAndOnAgain()
    {
        object before;
        // The value is removed so that the page starts with no AutoUpdate set and offers to turn
        // updates off; the old value is put back in finally.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key)) { before = key.GetValue("AutoUpdate"); key.DeleteValue("AutoUpdate", false); }
        try
        {
            using (Window w = new Window().Open())
            {
                w.Nav("Maintenance").PerformClick();
                w.Button("Turn automatic updates off").PerformClick();
                // Exactly one dialog must have been shown, and it must ask before anything
                // changes.
                Assert.StartsWith("Turn automatic updates off?", w.Dialogs.Single());
                Assert.True(Window.PumpUntil(() => w.All().OfType<UiButton>().Any(b => b.Text == "Turn automatic updates on" && b.Visible)), w.Details);
                // Off stores the integer 0 and On stores 1 in AutoUpdate.
                Assert.Equal(0, Registry.LocalMachine.OpenSubKey(Key).GetValue("AutoUpdate"));
                // The state shown is the text that follows the Automatic updates label in the
                // page's text list.
                Assert.Equal("Off", w.Texts[w.Texts.IndexOf("Automatic updates") + 1]);
                w.Button("Turn automatic updates on").PerformClick();
                Assert.True(Window.PumpUntil(() => w.All().OfType<UiButton>().Any(b => b.Text == "Turn automatic updates off" && b.Visible)), w.Details);
                Assert.Equal(1, Registry.LocalMachine.OpenSubKey(Key).GetValue("AutoUpdate"));
                Assert.Equal("On", w.Texts[w.Texts.IndexOf("Automatic updates") + 1]);
            }
        }
        finally
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
                if (before == null) key.DeleteValue("AutoUpdate", false); else key.SetValue("AutoUpdate", before);
        }
    }

    [Fact]
    public void MaintenanceFromTheCommandLineAsksThePortal()
    {
        using (Portal portal = new Portal())
        {
            string output;
            Assert.True(Window.Program("--maintenance", out output) == 0, output);
            // Stop kills the portal and returns its request log, which must hold the gateway's
            // update request.
            Assert.Contains("\"GET /api/update/rdgateway HTTP/1.1\"", portal.Stop());
        }
    }
}
