using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

public class UpdateTests
{
    const string Key = @"SOFTWARE\RaldeDex\RDGateway";

    [Fact]
    public void TheCheckFollowsWhatThePortalOffers()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string portal = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal.py");
        Process server = Process.Start(new ProcessStartInfo("python3", "\"" + portal + "\" \"" + folder + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
        server.StandardOutput.ReadLine();
        object before;
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
        {
            before = key.GetValue("UpdateServer");
            key.SetValue("UpdateServer", "http://127.0.0.1:" + port);
        }
        try
        {
            string installed = GatewayUpdate.InstalledVersion.ToString(4);
            Assert.Equal("No OT Cred RD Gateway update is published. Installed: " + installed + ".", GatewayUpdate.Check());

            File.WriteAllBytes(Path.Combine(folder, "OTCredRDGatewaySetup-" + installed + "-x64.exe"), new byte[5000]);
            Assert.Equal("OT Cred RD Gateway " + installed + " is up to date.", GatewayUpdate.Check());

            File.WriteAllBytes(Path.Combine(folder, "OTCredRDGatewaySetup-9.1.0.0-x64.exe"), new byte[6000]);
            Assert.Equal("Update available: 9.1.0.0 (installed " + installed + ").", GatewayUpdate.Check());
            UpdateOffer offer = GatewayUpdate.FetchOffer();
            Assert.Equal(6000, offer.Size);

            File.WriteAllBytes(Path.Combine(folder, "OTCredSetup-9.2.0.0-x64.exe"), new byte[6000]);
            GatewayException refused = Assert.Throws<GatewayException>(() => GatewayUpdate.FetchOffer());
            Assert.Equal("Update file name does not match its version.", refused.Message);
        }
        finally
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
                if (before == null) key.DeleteValue("UpdateServer", false); else key.SetValue("UpdateServer", before);
            server.Kill();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void AnOfferNamesTheInstallerAsPublished()
    {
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
}
