/*
 * Runs Install / repair + activate from the Settings page with a real certificate in the machine
 * store and an unsigned payload beside the program, and expects it to stop at the signature check.
 * The TLS certificate must be reported before the error, and a failure dialog must follow. The
 * payload folder and both certificates are removed in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Xunit;

public class InstallTests
{
    [Fact]
    public void InstallStopsAtTheUnsignedPayload()
    {
        // The Payload folder is written beside the test assembly and deleted in finally with
        // everything it holds.
        string payload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Payload");
        using (Pki pki = new Pki())
        {
            // The CA in the machine's Trust store and its server certificate, with its key, in My:
            // the host's store, prepared with Mono's own tool as the host's administrator would.
            pki.Run("certmgr", "-add -c -m -p test My leaf.pfx");
            pki.Run("certmgr", "-add -c -m Trust ca.crt");
            HostTests.UnsignedPayload(payload);
            try
            {
                using (Window w = new Window().Open())
                {
                    w.Nav("Settings").PerformClick();
                    w.Field("Gateway address").Text = "rdg01.example.com";
                    w.Field("Gateway user").Text = "RDG01\\admin";
                    w.All().OfType<CheckBox>().Single(c => c.Text == "Accept connections only from these addresses").Checked = false;
                    ComboBox certificates = w.All().OfType<ComboBox>().Single(c => c.AccessibleName == "Certificate");
                    // Each item ends with a thumbprint, so this Pki's certificate is chosen;
                    // FindIndex gives -1 when the certificate is missing, which leaves no
                    // selection.
                    certificates.SelectedIndex = certificates.Items.Cast<string>().ToList().FindIndex(i => i.EndsWith(pki.Thumbprint));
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
                Pki.Remove(StoreName.My, pki.Thumbprint);
                Pki.Remove(StoreName.Root, pki.CaThumbprint);
            }
        }
    }
}
