/*
 * Runs a sequence of self-checks against the gateway manager's settings, certificate, JSON,
 * update-offer, payload-signature, install, RDP-signing, TLS and window code, and writes the
 * outcome to a report file. Each check goes through one of two local helpers: one expects a
 * GatewayException and one expects a true result. Both append a PASS or FAIL line to a shared list
 * and clear a shared flag on failure. After every check has run, the list is written out with a
 * final RESULT line, and the flag decides the process exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

internal sealed partial class GatewayManager
{
    // Self-test: settings validation, gateway certificate checks, JSON round trip,
    // update offer parsing, unsigned payloads, unattended-install settings, RDP signing,
    // TLS defaults and the window's pages. Writes one line per check to the report.
    static int SelfTest(string report, string unsignedPayload)
    {
        // Both helper lambdas capture these two locals, so every check adds to one ordered list,
        // and a single failure anywhere turns the overall result into FAIL.
        var results = new List<string>();
        bool ok = true;

        // Runs an action that should be rejected. Only a GatewayException counts as a pass; returning
        // normally or any other exception counts as a failure, and the report names that exception's
        // type so an unrelated crash never reads as a refusal.
        Action<string, Action> Refused = (name, action) =>
        {
            // The FAIL line is added only when the action returns normally, because a throw skips
            // the rest of the try block.
            try { action(); results.Add("FAIL  " + name + ": accepted"); ok = false; }
            catch (GatewayException) { results.Add("PASS  " + name); }
            catch (Exception e) { results.Add("FAIL  " + name + " (" + e.GetType().Name + "): " + e.Message); ok = false; }
        };
        // An exception thrown by the probe counts as a failure, and its message is appended to the
        // check name, so a crash shows up in the report instead of ending the run.
        Action<string, Func<bool>> Check = (name, probe) =>
        {
            bool pass;
            try { pass = probe(); }
            catch (Exception e) { pass = false; name = name + ": " + e.Message; }
            results.Add((pass ? "PASS  " : "FAIL  ") + name);
            if (!pass) ok = false;
        };

        // ---- Settings reaching the registry are validated ----------------------
        Refused("empty settings refused", () =>
            new GatewaySettings { GatewayFqdn = "", RestrictClientIP = true }.Normalize());
        Refused("bad user format refused", () =>
            new GatewaySettings
            {
                GatewayFqdn = "rdg.example.com", Backend = "pc01",
                AuthorizedUser = "nouser", RestrictClientIP = false
            }.Normalize());
        // The IP restriction is switched on, but ClientIPs is never set, so there are no addresses
        // to restrict to.
        Refused("IP restriction without addresses refused", () =>
            new GatewaySettings
            {
                GatewayFqdn = "rdg.example.com", Backend = "pc01",
                AuthorizedUser = "GW\\u", RestrictClientIP = true
            }.Normalize());
        // Backend and AuthorizedUser are left unset here, so Normalize has to supply them from the
        // current machine and account.
        Check("blank backend and user default to this computer and account", () =>
        {
            var s = new GatewaySettings { GatewayFqdn = "rdg.example.com", RestrictClientIP = false };
            s.Normalize();
            return s.Backend == Environment.MachineName && s.AuthorizedUser == Sys.CurrentUser();
        });
        Check("multiple client IPs normalised", () =>
        {
            var s = new GatewaySettings
            {
                GatewayFqdn = "rdg.example.com", Backend = "pc01", AuthorizedUser = "GW\\u",
                ClientIPs = new List<string> { "192.0.2.10", " 198.51.100.20", "192.0.2.10",
                                               "::ffff:203.0.113.5" }
            };
            s.Normalize();
            return s.ClientIPs.Count == 3 && s.ClientIPs.Contains("203.0.113.5");
        });
        // Nine options in total: clipboard and audio playback on, and drives, printers and
        // smartcards off.
        Check("default device options: clipboard and audio only", () =>
        {
            var d = GatewaySettings.DefaultRedirections();
            return d["clipboard"] && d["audioPlayback"] && !d["drives"] && !d["printers"]
                   && !d["smartcards"] && d.Count == 9;
        });
        // A certificate that cannot name a gateway or be trusted is refused.
        Refused("IP address as gateway name refused", () =>
            Sys.AssertGatewayCertificate(null, "192.0.2.1"));
        Refused("localhost refused", () =>
            Sys.AssertGatewayCertificate(null, "localhost"));
        // The certificate names the host in both its CN and its SAN and is currently valid, so the
        // expected refusal is for its self-signed origin.
        Refused("self-signed certificate refused", () =>
        {
            using (var rsa = RSA.Create())
            {
                var req = new CertificateRequest("CN=gateway.example.com", rsa,
                                                 HashAlgorithmName.SHA256,
                                                 RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddDnsName("gateway.example.com");
                req.CertificateExtensions.Add(san.Build(false));
                // The validity runs from one day ago to 30 days ahead, so an expired or
                // not-yet-valid date cannot be the reason for the refusal.
                var cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1),
                                                DateTimeOffset.Now.AddDays(30));
                using (cert) Sys.AssertGatewayCertificate(cert, "gateway.example.com");
            }
        });

        // The values cover escaping (backslashes and embedded quotes), a long number, a string
        // array and a boolean.
        Check("JSON round trip keeps policy values", () =>
        {
            var settings = new Dictionary<string, object>
            {
                { "a", "C:\\x\\\"y\"" }, { "n", (long)1763000000 },
                { "l", new[] { "u1", "u2" } }, { "b", true }
            };
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, Sys.ToJson(settings));
                var back = Sys.ReadJson(file);
                // Convert.ToInt64 accepts whatever numeric type ReadJson produces for "n", so only
                // the value is compared.
                return Sys.Str(back, "a") == "C:\\x\\\"y\"" && Convert.ToInt64(back["n"]) == 1763000000
                    && Sys.List(back, "l").Count == 2 && Sys.Bool(back, "b", false);
            }
            finally { File.Delete(file); }
        });

        // ---- Update offer (the published rdgateway/windows JSON) ----------------
        string sha = new string('a', 64);
        // Builds an offer that passes all checks, with the extra text placed before the closing
        // brace; each refused case below changes exactly one field of it with Replace.
        Func<string, string> Offer = (extra) =>
            "{\"platform\":\"rdgateway\",\"version\":\"2.1.0.0\","
            + "\"file\":\"OTCredRDGatewaySetup-2.1.0.0-x64.exe\","
            + "\"url\":\"/download/OTCredRDGatewaySetup-2.1.0.0-x64.exe\""
            + ",\"size\":5000000,\"sha256\":\"" + sha + "\"" + extra + "}";
        Check("update offer: published shape accepted", () =>
        {
            var o = GatewayUpdate.ParseOffer(Offer(""));
            return o.VersionText == "2.1.0.0"
                && o.File == "OTCredRDGatewaySetup-2.1.0.0-x64.exe" && o.Size == 5000000;
        });
        // The baseline URL is a relative /download/ path; here it becomes an absolute URL on
        // another host.
        Refused("update offer: other download URL refused", () =>
            GatewayUpdate.ParseOffer(Offer("").Replace("\"url\":\"/download/",
                                                       "\"url\":\"https://evil.example/")));
        // The file name keeps the version but loses the "RDGateway" part of its prefix.
        Refused("update offer: file name not matching the version refused", () =>
            GatewayUpdate.ParseOffer(Offer("").Replace("\"file\":\"OTCredRDGatewaySetup-2.1.0.0",
                                                       "\"file\":\"OTCredSetup-2.1.0.0")));
        Refused("update offer: OT Cred Windows offer refused", () =>
            GatewayUpdate.ParseOffer(Offer("").Replace("\"rdgateway\"", "\"windows\"")));
        // "xyz" is not a 64-character hex digest, so the offer is treated as having no SHA-256.
        Refused("update offer: missing SHA-256 refused", () =>
            GatewayUpdate.ParseOffer(Offer("").Replace(sha, "xyz")));
        // The size grows from 5000000 to 900000000 bytes.
        Refused("update offer: oversized installer refused", () =>
            GatewayUpdate.ParseOffer(Offer("").Replace("5000000", "900000000")));
        Refused("update offer: bad version refused", () =>
            GatewayUpdate.ParseOffer(Offer("").Replace("\"version\":\"2.1.0.0\"",
                                                       "\"version\":\"2.1\"")));

        // ---- Unsigned payloads ----------------------------------------------------------
        if (Sys.UnsignedTestBuild)
            results.Add("TEST BUILD  unsigned payloads are allowed; this manager must not be released");
        else if (unsignedPayload != null)
        {
            // These checks run only in a build that is not a test build and only when a directory
            // was passed. A test build adds just a warning line and leaves the result flag
            // unchanged, and a null directory adds no line at all.
            Refused("unsigned OTCredRDGateway.dll refused", () =>
                Sys.AssertSignedPayload(Path.Combine(unsignedPayload, "OTCredRDGateway.dll")));
            Refused("unsigned OTCredToken.exe refused", () =>
                Sys.AssertSignedPayload(Path.Combine(unsignedPayload, "OTCredToken.exe")));
            Refused("unsigned payload directory refused", () =>
                new GatewayOperations(null, unsignedPayload).VerifyPayload());
        }

        // ---- Unattended install takes its settings from a file, not argv --------------
        Check("unattended install rejects a missing settings file (exit 2)", () =>
            RunInstall(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json")) == 2);
        Check("unattended settings file is read", () =>
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file,
                    "{\"GatewayFqdn\":\"rdg.example.com\",\"Backend\":\"pc01\"," +
                    "\"AuthorizedUser\":\"GW\\\\u\",\"RestrictClientIP\":false," +
                    "\"CertificateThumbprint\":\"" + new string('A', 40) + "\"," +
                    "\"Redirections\":{\"drives\":true}}");
                var s = GatewaySettings.FromDictionary(Sys.ReadJson(file));
                s.Normalize();
                return s.GatewayFqdn == "rdg.example.com" && s.AuthorizedUser == "GW\\u"
                    && s.Redirections["drives"] && s.Redirections["clipboard"];
            }
            finally { File.Delete(file); }
        });

        // ---- The RDP signature, over a real gateway block -----------------------
        Check("RDP signing: signature verifies; a changed setting breaks it", () =>
        {
            // A self-signed certificate with the server-authentication usage; the private
            // key lives in CNG.
            using (var rsa = new RSACng(2048))
            {
                // The existing comment refers to the RSACng key created above; the certificate is
                // valid from one day ago to one day ahead.
                var req = new CertificateRequest("CN=rdg-selftest.example.com", rsa,
                                                 HashAlgorithmName.SHA256,
                                                 RSASignaturePadding.Pkcs1);
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (var cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1),
                                                       DateTimeOffset.Now.AddDays(1)))
                {
                    // Six settings in CRLF form. The access token line is not in the expected
                    // signscope, yet it must still appear in the signed output.
                    string rdp =
                        "full address:s:ot98.example.com:3389\r\n" +
                        "gatewayhostname:s:rdg.example.com\r\n" +
                        "gatewayusagemethod:i:1\r\n" +
                        "gatewayaccesstoken:s:OVXP1|x|y\r\n" +
                        "authentication level:i:1\r\n" +
                        "redirectclipboard:i:1\r\n";
                    string signed = RdpSigner.Sign(rdp, cert);
                    // Verification has to return the same certificate, and the signscope line must
                    // list the covered settings in this exact order.
                    bool verified = RdpSigner.Verify(signed).Thumbprint == cert.Thumbprint
                        && signed.Contains(
                            "signscope:s:Full Address,Alternate Full Address,GatewayHostname,"
                          + "GatewayUsageMethod,Authentication Level,RedirectClipboard")
                        && signed.Contains("gatewayaccesstoken:s:OVXP1|x|y");
                    // Changing a covered value must break the signature.
                    bool broke = false;
                    // Only a CryptographicException counts as a broken signature. Any other
                    // exception escapes the probe and fails the check through the helper.
                    try { RdpSigner.Verify(signed.Replace("ot98.example.com", "evil.example.com")); }
                    catch (CryptographicException) { broke = true; }
                    // Signing an already signed file still verifies.
                    bool onceOnly = RdpSigner.Verify(RdpSigner.Sign(signed, cert)) != null;
                    // The signature line: CRLF line ends, fields separated by double spaces,
                    // ending in a separator.
                    var rawLines = signed.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    // First throws when there is no signature line, and the helper then reports a
                    // failure.
                    string sigLine = rawLines.First(l => l.StartsWith("signature:s:"));
                    // Splitting on double spaces means a trailing separator leaves an empty last
                    // element; the first field is 64 characters long.
                    var tail = sigLine.Substring("signature:s:".Length).Split(new[] { "  " },
                                                                              StringSplitOptions.None);
                    // "\r\n  " would mean the signature was wrapped onto indented continuation
                    // lines, so its absence keeps the signature on one line.
                    bool formatExact = !signed.Contains("\r\n  ") && sigLine.EndsWith("  ")
                        && tail.Length > 2 && tail[0].Length == 64
                        && tail[tail.Length - 1] == "";
                    return verified && broke && onceOnly && formatExact;
                }
            }
        });

        // ---- TLS and the form itself --------------------------------------------------
        Check("TLS: Windows default protocols, no legacy TLS 1.0-only mode", () =>
            ServicePointManager.SecurityProtocol == SecurityProtocolType.SystemDefault
            && AppDomain.CurrentDomain.SetupInformation.TargetFrameworkName
               == ".NETFramework,Version=v4.8");

        // Every page listed in nav is shown in turn and must end up as the current page with at
        // least three controls. Then the counts are checked: five pages, nine redirection options
        // (as many as the defaults) and at least ten actions.
        Check("window builds all 5 pages", () =>
        {
            using (var form = new GatewayManager())
            {
                // ToList iterates a copy of the keys, not the live dictionary.
                foreach (string page in form.nav.Keys.ToList())
                {
                    form.ShowPage(page);
                    if (form.pages.Controls.Count < 3 || form.currentPage != page) return false;
                }
                return form.nav.Count == 5 && form.redirect.Count == 9
                       && form.actions.Count >= 10;
            }
        });

        // ---- Reopening keeps the gateway name -------------------------------------
        // Opening the manager with an installed gateway must show that gateway's name in
        // the name control, keep the name in the list, and still allow a typed value.
        Check("step 2 shows the installed gateway address on reopen, keeps it in the list and keeps a typed one", () =>
        {
            using (var form = new GatewayManager())
            {
                // A different name is selected first, so ApplyState has to replace both the text
                // and the first list entry.
                form.wizName.Items.Add("other.example.com");
                form.wizName.SelectedIndex = 0;
                form.state = new GatewayState { Installed = true, Gateway = "rdg01.example.com" };
                form.ApplyState();
                if (form.wizName.Text != "rdg01.example.com") return false;
                if (Convert.ToString(form.wizName.Items[0]) != "rdg01.example.com") return false;
                // A typed address survives a refresh and is listed once.
                form.nameEdited = true;
                form.wizName.Text = "rdg02.example.com";
                form.ApplyState();
                form.FillNames();
                return form.wizName.Text == "rdg02.example.com"
                    && form.wizName.Items.Cast<object>()
                          .Count(i => Convert.ToString(i) == "rdg01.example.com") == 1;
            }
        });

        // The report holds one line per check in run order, followed by a single RESULT line.
        File.WriteAllLines(report, results.Concat(new[] { ok ? "RESULT PASS" : "RESULT FAIL" }));
        // Exit code 0 means every check passed and 1 means at least one failed.
        return ok ? 0 : 1;
    }
}
