/*
 * Turns a PEM certificate chain and one unencrypted PEM private key into an
 * X509Certificate2Collection whose first entry carries that key. Build pulls out the Base64 blocks
 * with regular expressions. It rewraps PKCS#1 RSA and SEC1 EC keys as PKCS#8 through the DER
 * helpers Join, Der and Pkcs8. It then imports the key through CNG and tries it against each
 * certificate in turn until one accepts it. The remaining certificates are copied after the
 * matched one, and on every exit path the decoded key bytes are zeroed and the temporary
 * certificates disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

internal static class PemBundle
{
    // DER AlgorithmIdentifier rsaEncryption: 30 0D 06 09 2A 86 48 86 F7 0D 01 01 01 05 00
    private static readonly byte[] RsaAlgorithm = new byte[] { 0x30,0x0D,0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x01,0x01,0x05,0x00 };

    /// <summary>
    /// Concatenates the arrays in argument order into one new array sized by their total length; an
    /// empty argument list gives an empty array.
    /// </summary>
    private static byte[] Join(params byte[][] parts)
    {
        var all = new byte[parts.Sum(p => p.Length)];
        int o = 0;
        foreach (var p in parts) { Buffer.BlockCopy(p, 0, all, o, p.Length); o += p.Length; }
        return all;
    }

    /// <summary>
    /// Encodes one DER element as tag, length and content. Lengths under 128 take a single byte;
    /// longer ones use 0x80 plus the count of big-endian length bytes, followed by those bytes. For
    /// 300 bytes of content the loop yields 01 2C, so the header is 82 01 2C.
    /// </summary>
    private static byte[] Der(byte tag, byte[] data)
    {
        var header = new List<byte>();
        int len = data.Length;
        if (len < 128) header.Add((byte)len);
        else {
            var bytes = new List<byte>();
            for (; len > 0; len >>= 8) bytes.Insert(0, (byte)len);
            header.Add((byte)(0x80 | bytes.Count));
            header.AddRange(bytes);
        }
        return Join(new[] { new[] { tag }, header.ToArray(), data });
    }

    /// <summary>
    /// Wraps a raw key in a PKCS#8 PrivateKeyInfo sequence: version zero, the given
    /// AlgorithmIdentifier, then the key as an OCTET STRING.
    /// </summary>
    private static byte[] Pkcs8(byte[] algorithm, byte[] key)
    {
        return Der(0x30, Join(new[] { new byte[] { 0x02, 0x01, 0x00 }, algorithm, Der(0x04, key) }));
    }

    // Builds a collection holding the certificate that matches the private key, followed by the rest of the chain.
    public static X509Certificate2Collection Build(string certificatePem, string privateKeyPem)
    {
        // Rejects null input and anything over 4 MiB of characters before any regular expression
        // runs.
        if (certificatePem == null || privateKeyPem == null ||
            certificatePem.Length > 4 * 1024 * 1024 || privateKeyPem.Length > 4 * 1024 * 1024)
            throw new GatewayException("Missing or oversized PEM input.");
        if (privateKeyPem.Contains("ENCRYPTED PRIVATE KEY") || privateKeyPem.Contains("Proc-Type: 4,ENCRYPTED"))
            throw new GatewayException("Encrypted PEM keys must be converted to a password-protected PFX first; then use Import PFX.");

        // Group 1 captures each block's Base64 body with its line breaks; Convert.FromBase64String
        // skips that whitespace.
        var certMatches = Regex.Matches(certificatePem, "-----BEGIN CERTIFICATE-----([A-Za-z0-9+/=\\s]+)-----END CERTIFICATE-----");
        if (certMatches.Count == 0 || certMatches.Count > 16)
            throw new GatewayException("PEM must contain the leaf certificate followed by its chain (maximum 16 certificates).");
        // The backreference makes the END label match the BEGIN label; group 1 is the label, which
        // picks the wrapping below, and group 2 is the Base64 body.
        var keyMatches = Regex.Matches(privateKeyPem, "-----BEGIN (PRIVATE KEY|RSA PRIVATE KEY|EC PRIVATE KEY)-----([A-Za-z0-9+/=\\s]+)-----END \\1-----");
        if (keyMatches.Count != 1)
            throw new GatewayException("Select a PEM containing exactly one supported private key.");

        var certs = new List<X509Certificate2>();
        X509Certificate2 result = null;
        // Decoded before the try, so a malformed body throws while certs is still empty and
        // nothing needs disposing.
        byte[] keyDer = Convert.FromBase64String(keyMatches[0].Groups[2].Value);
        try
        {
            // If one certificate fails to parse, the finally block still disposes those already
            // added.
            foreach (Match m in certMatches) certs.Add(new X509Certificate2(Convert.FromBase64String(m.Groups[1].Value)));
            string keyKind = keyMatches[0].Groups[1].Value;
            string lastError = "unsupported algorithm";
            // Tries the key against each certificate in file order; the first certificate that
            // accepts it becomes the leaf, even when it is not the first block.
            foreach (var cert in certs)
            {
                byte[] candidateKey = null;
                try
                {
                    // PKCS#1 RSA keys get the rsaEncryption identifier. PRIVATE KEY bytes are
                    // already PKCS#8 and are cloned, so clearing candidateKey in finally leaves
                    // keyDer intact for the next certificate.
                    if (keyKind == "RSA PRIVATE KEY") candidateKey = Pkcs8(RsaAlgorithm, keyDer);
                    else if (keyKind == "EC PRIVATE KEY")
                    {
                        // EC PRIVATE KEY: wrap with id-ecPublicKey and the curve parameters of an EC certificate.
                        if (cert.PublicKey.Oid.Value != "1.2.840.10045.2.1") continue;
                        // The curve parameters come from the certificate being tried, so each EC
                        // certificate gets its own wrapping of the same key bytes.
                        candidateKey = Pkcs8(Der(0x30, Join(new byte[] { 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01 }, cert.PublicKey.EncodedParameters.RawData)), keyDer);
                    }
                    else candidateKey = (byte[])keyDer.Clone();

                    using (CngKey cng = CngKey.Import(candidateKey, CngKeyBlobFormat.Pkcs8PrivateBlob))
                    {
                        // Marks the imported key as exportable, including in plaintext.
                        cng.SetProperty(new CngProperty("Export Policy", BitConverter.GetBytes((int)(CngExportPolicies.AllowExport | CngExportPolicies.AllowPlaintextExport)),
                            CngPropertyOptions.None));
                        // CopyWithPrivateKey throws ArgumentException when the key does not match
                        // the certificate's public key, and the catch below records it. Key groups
                        // other than RSA and ECDSA leave result null, so the loop moves on.
                        if (cng.AlgorithmGroup == CngAlgorithmGroup.Rsa)
                            using (var rsa = new RSACng(cng)) result = cert.CopyWithPrivateKey(rsa);
                        else if (cng.AlgorithmGroup == CngAlgorithmGroup.ECDsa)
                            using (var ecdsa = new ECDsaCng(cng)) result = cert.CopyWithPrivateKey(ecdsa);
                    }
                    if (result != null) break;
                }
                catch (CryptographicException ex) { lastError = ex.Message; }
                catch (ArgumentException ex) { lastError = ex.Message; }
                finally { if (candidateKey != null) Array.Clear(candidateKey, 0, candidateKey.Length); }
            }
            // lastError holds the message of the last failed attempt, or the default text if no
            // attempt threw.
            if (result == null) throw new GatewayException("No certificate matches the private key, or the key format is unsupported: " + lastError);

            // The parsed certificates are disposed below; the chain is copied into independent objects.
            var stable = new X509Certificate2Collection();
            // The key-bearing certificate goes first and the others follow in file order; any with
            // the leaf's thumbprint are skipped, so the leaf appears once.
            stable.Add(result);
            foreach (var cert in certs)
                if (cert.Thumbprint != result.Thumbprint) stable.Add(new X509Certificate2(cert.RawData));
            result = null; // ownership has been transferred to 'stable'
            return stable;
        }
        finally
        {
            // Runs on success and failure alike: it zeroes the decoded key, disposes a result not
            // yet handed to the collection, and disposes every parsed certificate, because the
            // collection holds only fresh copies plus the key-bearing copy.
            Array.Clear(keyDer, 0, keyDer.Length);
            if (result != null) result.Dispose();
            foreach (var cert in certs) cert.Dispose();
        }
    }
}
