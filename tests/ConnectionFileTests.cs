/*
 * Covers signed RDP connection files and the Connection files page. One test signs a short RDP
 * text with the Pki server certificate and expects RdpSigner.Verify to return that certificate and
 * to reject both a changed value and an appended setting. The other test places a policy with two
 * permanent profiles and expects the grid to list only the enabled one.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Xunit;

public class ConnectionFileTests
{
    [Fact]
    public void ASignedFileVerifiesAndAChangedSettingBreaksIt()
    {
        using (Pki pki = new Pki())
        {
            X509Certificate2 certificate = new X509Certificate2(pki.Pfx, "test");
            string signed = RdpSigner.Sign("full address:s:pc01.example.com:3389\r\ngatewayhostname:s:rdg01.example.com\r\ngatewayusagemethod:i:1\r\nredirectclipboard:i:1\r\n", certificate);
            Assert.Equal(pki.Thumbprint, RdpSigner.Verify(signed).Thumbprint);
            // A changed value must fail as a cryptographic error, while a setting added after
            // signing, on the next line, must fail as a GatewayException; the two cases are told
            // apart by exception type.
            Assert.ThrowsAny<CryptographicException>(() => RdpSigner.Verify(signed.Replace("redirectclipboard:i:1", "redirectclipboard:i:0")));
            Assert.Throws<GatewayException>(() => RdpSigner.Verify(signed + "alternate shell:s:cmd.exe\r\n"));
        }
    }

    [Fact]
    public void TheListShowsTheFilesInUseOnly()
    {
        using (new Placed(Sys.ConfigPath, "{\"version\":2,\"gateway\":\"rdg01.example.com\",\"users\":[\"RDG01\\\\admin\"],\"targets\":[\"pc01\",\"pc02\"],\"keys\":{},\"permanentProfiles\":{"
            + "\"0123456789abcdef0123456789abcdef\":{\"label\":\"Alice\",\"target\":\"pc01\",\"created\":\"2026-12-01T09:00:00Z\",\"enabled\":true},"
            + "\"fedcba9876543210fedcba9876543210\":{\"label\":\"Bob\",\"target\":\"pc02\",\"created\":\"2026-12-02T09:00:00Z\",\"enabled\":false}}}"))
        using (Window w = new Window().Open())
        {
            w.Nav("Connection files").PerformClick();
            DataGridView grid = w.All().OfType<DataGridView>().Single(g => g.AccessibleName == "Connection files in use");
            // Bob's profile is disabled, so Single holds only when the grid has exactly Alice's
            // row; cells 0, 1 and 3 must hold the label, the target and the profile key, and cell
            // 2 is not checked.
            Assert.Equal(new[] { "Alice", "pc01", "0123456789abcdef0123456789abcdef" },
                grid.Rows.Cast<DataGridViewRow>().Select(r => new[] { r.Cells[0].Value, r.Cells[1].Value, r.Cells[3].Value }).Single());
        }
    }
}
