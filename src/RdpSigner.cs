/*
 * Signs and verifies the secure settings of an RDP document. Sign and Verify both read the text
 * through LogicalLines and index setting lines by name. Both rebuild the same signed content: the
 * selected setting lines, the signscope line, CRLFs and a trailing NUL, encoded as UTF-16LE. The
 * Secure table is the shared state: it maps wire names to signscope names and fixes the order.
 * Sign selects every secure setting present, Verify requires every present one to be listed, and
 * Verify checks the 12-byte header Sign writes before checking the detached CMS signature.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Cryptographic signature for RDP Secure Settings. Only the securesettings
/// scope is signed, so ordinary connection parameters stay editable.
///
/// Format:
///   "signscope:s:<comma-separated names>" and "signature:s:" + Base64({
///   int dwType (65537), int dwVersion (1), int cbSignature,
///   DER CMS SignedCms (detached) }), split into 64-character chunks each
///   followed by two spaces. The signed content is the UTF-16LE text of the
///   signed lines, each line terminated CRLF, plus the signscope line, CRLF
///   and a final NUL terminator.
/// </summary>
internal static class RdpSigner
{
    // Wire names and signscope names of the signed settings, in signing order.
    private static readonly string[,] Secure = {
        {"full address", "Full Address"}, {"alternate full address", "Alternate Full Address"},
        {"pcb", "PCB"}, {"use redirection server name", "Use Redirection Server Name"},
        {"server port", "Server Port"}, {"negotiate security layer", "Negotiate Security Layer"},
        {"enablecredsspsupport", "EnableCredSspSupport"}, {"disableconnectionsharing", "DisableConnectionSharing"},
        {"autoreconnection enabled", "AutoReconnection Enabled"}, {"gatewayhostname", "GatewayHostname"},
        {"gatewayusagemethod", "GatewayUsageMethod"}, {"gatewayprofileusagemethod", "GatewayProfileUsageMethod"},
        {"gatewaycredentialssource", "GatewayCredentialsSource"}, {"support url", "Support URL"},
        {"promptcredentialonce", "PromptCredentialOnce"}, {"require pre-authentication", "Require pre-authentication"},
        {"pre-authentication server address", "Pre-authentication server address"}, {"alternate shell", "Alternate Shell"},
        {"shell working directory", "Shell Working Directory"}, {"remoteapplicationprogram", "RemoteApplicationProgram"},
        {"remoteapplicationexpandworkingdir", "RemoteApplicationExpandWorkingdir"}, {"remoteapplicationmode", "RemoteApplicationMode"},
        {"remoteapplicationguid", "RemoteApplicationGuid"}, {"remoteapplicationname", "RemoteApplicationName"},
        {"remoteapplicationicon", "RemoteApplicationIcon"}, {"remoteapplicationfile", "RemoteApplicationFile"},
        {"remoteapplicationfileextensions", "RemoteApplicationFileExtensions"}, {"remoteapplicationcmdline", "RemoteApplicationCmdLine"},
        {"remoteapplicationexpandcmdline", "RemoteApplicationExpandCmdLine"}, {"prompt for credentials", "Prompt For Credentials"},
        {"authentication level", "Authentication Level"}, {"audiomode", "AudioMode"},
        {"redirectdrives", "RedirectDrives"}, {"redirectprinters", "RedirectPrinters"},
        {"redirectcomports", "RedirectCOMPorts"}, {"redirectsmartcards", "RedirectSmartCards"},
        {"redirectposdevices", "RedirectPOSDevices"}, {"redirectclipboard", "RedirectClipboard"},
        {"devicestoredirect", "DevicesToRedirect"}, {"drivestoredirect", "DrivesToRedirect"},
        {"loadbalanceinfo", "LoadBalanceInfo"}, {"redirectdirectx", "RedirectDirectX"},
        {"rdgiskdcproxy", "RDGIsKDCProxy"}, {"kdcproxyname", "KDCProxyName"},
        {"enablerdsaadauth", "EnableRdsAadAuth"}, {"redirectwebauthn", "RedirectWebAuthn"},
    };

    /// <summary>Logical lines of an RDP document, honoring space continuations.</summary>
    public static List<string> LogicalLines(string rdpText)
    {
        // A line starting with two spaces continues the previous logical line and is appended
        // trimmed; empty lines are dropped and a leading BOM is removed. For example
        // 'signature:s:AB' followed by '  CD' becomes 'signature:s:ABCD'. A continuation with no
        // line before it is kept as a line of its own.
        var lines = new List<string>();
        foreach (string raw in Regex.Split(rdpText.TrimStart('\uFEFF'), "\r?\n"))
        {
            if (raw.StartsWith("  ") && lines.Count > 0)
                lines[lines.Count - 1] += raw.Trim();
            else if (raw.Length > 0)
                lines.Add(raw);
        }
        return lines;
    }

    /// <summary>Adds or replaces the RDP signature block using the certificate's private key.</summary>
    public static string Sign(string rdpText, X509Certificate2 certificate)
    {
        // body keeps the output lines in file order, while map indexes them by name,
        // case-insensitively, for the secure-setting lookup.
        var body = new List<string>();
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in LogicalLines(rdpText))
        {
            // Old signscope and signature lines are dropped, so re-signing replaces them instead
            // of signing them.
            if (line.StartsWith("signscope:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("signature:", StringComparison.OrdinalIgnoreCase))
                continue;
            // The split stops at three parts, so values with colons, such as 'host:3389', stay
            // whole. Lines without two colons are left out of the output entirely.
            string[] parts = line.Split(new[] { ':' }, 3);
            if (parts.Length != 3) continue;
            // map keeps only one line per name, so a repeated name would leave one of the two
            // lines unsigned; it is refused instead.
            if (map.ContainsKey(parts[0])) throw new GatewayException("The RDP file contains '" + parts[0] + "' twice.");
            map[parts[0]] = line;
            body.Add(line);
        }
        if (map.ContainsKey("full address") && !map.ContainsKey("alternate full address"))
        {
            // Mirrors full address with the file's own type and value: 'full address:s:host'
            // yields 'alternate full address:s:host'.
            string alias = "alternate full address" + map["full address"].Substring("full address".Length);
            map["alternate full address"] = alias;
            body.Add(alias);
        }

        var signed = new List<string>();
        var names = new List<string>();
        // Walks the table, not the file, so signed lines and names follow table order whatever
        // order the file uses.
        for (int i = 0; i < Secure.GetLength(0); i++)
        {
            if (map.ContainsKey(Secure[i, 0]))
            {
                signed.Add(map[Secure[i, 0]]);
                names.Add(Secure[i, 1]);
            }
        }
        if (names.Count == 0) throw new GatewayException("The RDP file has no settings to sign.");

        string scope = "signscope:s:" + string.Join(",", names);
        // With full address 'h' and its added alternate, the text is 'full address:s:h', CRLF,
        // 'alternate full address:s:h', CRLF, 'signscope:s:Full Address,Alternate Full Address',
        // CRLF, then a NUL. It is encoded as UTF-16LE, and Verify must rebuild exactly these
        // bytes.
        var content = Encoding.Unicode.GetBytes(string.Join("\r\n", signed) + "\r\n" + scope + "\r\n" + "\0");

        // Detached CMS signature with a SHA-256 digest.
        var cms = new SignedCms(new ContentInfo(content), true);
        // Identifies the signer by issuer and serial number and embeds only the signing
        // certificate, which Verify returns from SignerInfos.
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate)
        {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
            IncludeOption = X509IncludeOption.EndCertOnly,
        };
        // Silent mode throws instead of prompting if the private key needs user interaction.
        cms.ComputeSignature(signer, true);
        byte[] cmsBytes = cms.Encode();

        // The header holds type, version and CMS length as Int32 values in BitConverter's machine
        // byte order. A 1,500-byte CMS gives a 1,512-byte block with 1,500 at offset 8.
        byte[] block = new byte[12 + cmsBytes.Length];
        BitConverter.GetBytes(65537).CopyTo(block, 0);
        BitConverter.GetBytes(1).CopyTo(block, 4);
        BitConverter.GetBytes(cmsBytes.Length).CopyTo(block, 8);
        Buffer.BlockCopy(cmsBytes, 0, block, 12, cmsBytes.Length);

        string encoded = Convert.ToBase64String(block);
        var sb = new StringBuilder("signature:s:");
        // A 130-character Base64 string becomes chunks of 64, 64 and 2 characters, each followed
        // by two spaces, all on the one signature line.
        for (int i = 0; i < encoded.Length; i += 64)
        {
            sb.Append(encoded.Substring(i, Math.Min(64, encoded.Length - i))).Append("  ");
        }

        body.Add(scope);
        body.Add(sb.ToString());
        // The signscope and signature lines come last, and every line, including the final one,
        // ends with CRLF.
        return string.Join("\r\n", body) + "\r\n";
    }

    /// <summary>Verifies an existing signature and returns the signing certificate.</summary>
    public static X509Certificate2 Verify(string rdpText)
    {
        // Unlike Sign, this map also holds the signscope and signature lines.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in LogicalLines(rdpText))
        {
            string[] parts = line.Split(new[] { ':' }, 3);
            if (parts.Length == 3) map[parts[0]] = line;
        }
        if (!map.ContainsKey("signscope") || !map.ContainsKey("signature"))
            throw new GatewayException("The file is not signed.");

        // Names are read after the 'signscope:s:' prefix, and their order sets the order of the
        // rebuilt content.
        string[] names = map["signscope"].Substring("signscope:s:".Length).Split(',');
        var signed = new List<string>();
        foreach (string name in names)
        {
            string wire = null;
            for (int i = 0; i < Secure.GetLength(0); i++)
                if (Secure[i, 1] == name) wire = Secure[i, 0];
            if (wire == null || !map.ContainsKey(wire))
                throw new GatewayException("Unknown or missing signed setting: " + name);
            signed.Add(map[wire]);
        }
        // Every secure setting in the file must be listed, since Sign signs all that are present.
        for (int i = 0; i < Secure.GetLength(0); i++)
            if (map.ContainsKey(Secure[i, 0]) && Array.IndexOf(names, Secure[i, 1]) < 0)
                throw new GatewayException("Secure setting not covered by the signature: " + Secure[i, 0]);
        // Uses the signscope line exactly as written in the file, which is what Sign put into the
        // content.
        var content = Encoding.Unicode.GetBytes(string.Join("\r\n", signed) + "\r\n" + map["signscope"] + "\r\n" + "\0");

        // Convert.FromBase64String skips the space pairs between chunks.
        byte[] block = Convert.FromBase64String(map["signature"].Substring("signature:s:".Length));
        // A block under 12 bytes makes BitConverter throw before these checks; otherwise the
        // length field must equal the number of bytes after the header.
        if (BitConverter.ToInt32(block, 0) != 65537 || BitConverter.ToInt32(block, 4) != 1 ||
            BitConverter.ToInt32(block, 8) != block.Length - 12)
            throw new GatewayException("Bad signature header.");
        byte[] cmsBytes = new byte[block.Length - 12];
        Buffer.BlockCopy(block, 12, cmsBytes, 0, cmsBytes.Length);

        // Detached mode supplies the rebuilt content here, so any edit to a signed line or to the
        // scope changes the digest and makes CheckSignature fail.
        var cms = new SignedCms(new ContentInfo(content), true);
        cms.Decode(cmsBytes);
        // Passing true checks the signature value only and evaluates no certificate chain, so
        // judging the returned certificate is left to the caller.
        cms.CheckSignature(true);
        // The certificate comes from the CMS data, where Sign embedded the signer's certificate.
        return cms.SignerInfos[0].Certificate;
    }
}
