using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Xunit;

public class InstallTests
{
    static void Run(string program, string arguments, string folder)
    {
        using (Process p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, program + " " + arguments + "\n" + output);
        }
    }

    [Fact]
    public void InstallStopsAtTheUnsignedPayload()
    {
        string pki = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pki);
        string payload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Payload");
        // A CA in the machine's Trust store and its server certificate, with its key, in My: the
        // host's store, prepared with Mono's own tool as the host's administrator would.
        Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 30 -subj /CN=Install-Test-CA -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign", pki);
        Run("openssl", "req -newkey rsa:2048 -nodes -keyout leaf.key -out leaf.csr -subj /CN=rdg01.example.com", pki);
        File.WriteAllText(Path.Combine(pki, "ext.cnf"), "subjectAltName=DNS:rdg01.example.com\nextendedKeyUsage=serverAuth\n");
        Run("openssl", "x509 -req -in leaf.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out leaf.crt -days 20 -extfile ext.cnf", pki);
        Run("openssl", "pkcs12 -export -in leaf.crt -inkey leaf.key -out leaf.pfx -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1", pki);
        string thumbprint = new X509Certificate2(Path.Combine(pki, "leaf.crt")).Thumbprint;
        string ca = new X509Certificate2(Path.Combine(pki, "ca.crt")).Thumbprint;
        Run("certmgr", "-add -c -m -p test My leaf.pfx", pki);
        Run("certmgr", "-add -c -m Trust ca.crt", pki);
        HostTests.UnsignedPayload(payload);
        try
        {
            using (Window w = new Window().Open())
            {
                w.Nav("Settings").PerformClick();
                w.All().OfType<TextBox>().Single(t => t.AccessibleName == "Gateway address").Text = "rdg01.example.com";
                w.All().OfType<TextBox>().Single(t => t.AccessibleName == "Gateway user").Text = "RDG01\\admin";
                w.All().OfType<CheckBox>().Single(c => c.Text == "Accept connections only from these addresses").Checked = false;
                ComboBox certificates = w.All().OfType<ComboBox>().Single(c => c.AccessibleName == "Certificate");
                certificates.SelectedIndex = certificates.Items.Cast<string>().ToList().FindIndex(i => i.EndsWith(thumbprint));
                w.Button("Install / repair + activate").PerformClick();
                Assert.True(Window.PumpUntil(() => w.Details.Contains("ERROR: ") && w.Details.Contains("TLS certificate: "), 90), w.Details + string.Join("\n", w.Dialogs));
                Assert.Contains("TLS certificate: CN=rdg01.example.com", w.Details);
                Assert.Contains("ERROR: A valid Authenticode signature of GARTAVO TECHNOLOGIES PRIVATE LIMITED is required: OTCredRDGateway.dll. Unsigned or test payloads cannot be installed.", w.Details);
                Assert.True(Window.PumpUntil(() => w.Dialogs.Any(d => d.StartsWith("Install and activate failed"))), string.Join("\n", w.Dialogs));
            }
        }
        finally
        {
            Directory.Delete(payload, true);
            foreach (var entry in new[] { Tuple.Create(StoreName.My, thumbprint), Tuple.Create(StoreName.Root, ca) })
            {
                X509Store store = new X509Store(entry.Item1, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                foreach (X509Certificate2 c in store.Certificates.Find(X509FindType.FindByThumbprint, entry.Item2, false)) store.Remove(c);
                store.Close();
            }
            Directory.Delete(pki, true);
        }
    }
}
