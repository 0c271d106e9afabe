using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

public class HostTests
{
    [Fact]
    public void StartReadsTheHostAndCheckAgainSeesTheServiceStop()
    {
        using (new Placed(Sys.ConfigPath, "{\"version\":2,\"gateway\":\"rdg01.example.com\",\"users\":[\"RDG01\\\\admin\"],\"targets\":[\"pc01\"],\"permanentProfiles\":{},\"keys\":{}}"))
        using (Window w = new Window())
        {
            // This is done before Open, so the first check at start already reads the changed
            // host.
            w.ChangeHost("\"AuthenticationPluginName\": \"native\"", "\"AuthenticationPluginName\": \"OTCred.RDG.Auth\"");
            w.Open();
            Assert.True(Window.PumpUntil(() => w.Pill == "Ready"), w.Pill);
            Assert.Contains("This gateway is ready", w.Texts);
            // Nothing tells the window about this change; the Check again click that follows has
            // to read it from the host.
            w.ChangeHost("\"Name\": \"TSGateway\", \"State\": \"Running\"", "\"Name\": \"TSGateway\", \"State\": \"Stopped\"");
            w.Button("Check again").PerformClick();
            Assert.True(Window.PumpUntil(() => w.Pill == "RD Gateway stopped"), w.Pill);
            Assert.True(Window.PumpUntil(() => w.Texts.Contains("The RD Gateway service is not running")));
        }
    }

    [Fact]
    public void InspectReportsTheHostAndChangesNothing()
    {
        using (Window w = new Window().Open())
        {
            string before = File.ReadAllText(w.HostFile);
            w.Nav("Settings").PerformClick();
            w.Button("Inspect").PerformClick();
            // && binds tighter than ||, so the wait ends on Done with No changes made, or on any
            // ERROR line, and the assertion message then shows the whole Details text.
            Assert.True(Window.PumpUntil(() => w.Details.Contains("Done.") && w.Details.Contains("No changes made.") || w.Details.Contains("ERROR")), w.Details);
            Assert.Contains("OS product type: 3 (server)", w.Details);
            Assert.Contains("RD Gateway role: installed", w.Details);
            Assert.Contains("Plug-ins: native / native; configured: False", w.Details);
            Assert.Contains("Listening: ", w.Details);
            Assert.Contains("Inspection only. No changes made.", w.Details);
            // The file is compared as text, so any write by Inspect that changes its serialized
            // form fails here, even if the values stay the same.
            Assert.Equal(before, File.ReadAllText(w.HostFile));
        }
    }

    [Fact]
    public void TheSelfTestRefusesAnUnsignedPayload()
    {
        string payload = UnsignedPayload(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        string report = Path.GetTempFileName();
        try
        {
            string output;
            // The exit code is not checked; only the named lines in the report file are asserted.
            Window.Program("--selftest \"" + report + "\" \"" + payload + "\"", out output);
            string[] lines = File.ReadAllLines(report);
            Assert.Contains(lines, l => l.StartsWith("PASS  unsigned OTCredRDGateway.dll refused"));
            Assert.Contains(lines, l => l.StartsWith("PASS  unsigned OTCredToken.exe refused"));
            Assert.Contains(lines, l => l.StartsWith("PASS  unsigned payload directory refused"));
            Assert.Contains("PASS  update offer: published shape accepted", lines);
            Assert.Contains("PASS  window builds all 5 pages", lines);
        }
        finally
        {
            Directory.Delete(payload, true);
            File.Delete(report);
        }
    }

    /// <summary>The two payload files, unsigned, with a manifest whose hashes match them.</summary>
    internal static string UnsignedPayload(string folder)
    {
        Directory.CreateDirectory(folder);
        string manifest = "[";
        foreach (string name in new[] { "OTCredRDGateway.dll", "OTCredToken.exe" })
        {
            byte[] bytes = new byte[8192];
            // Random is seeded with the name's length, 19 for the DLL and 15 for the EXE, so each
            // file gets the same bytes on every run and the two files differ.
            new Random(name.Length).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(folder, name), bytes);
            using (SHA256 sha = SHA256.Create())
                manifest += (manifest.Length > 1 ? "," : "") + "{\"File\":\"" + name + "\",\"SHA256\":\"" + BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "") + "\"}";
        }
        File.WriteAllText(Path.Combine(folder, "payload-manifest.json"), manifest + "]");
        return folder;
    }
}
