/*
 * Checks that GatewayOperations imports a password-protected PFX from a throwaway Pki into the
 * machine's My store and exports only the public certificate, with no private key, to a .cer file.
 * The certificate is removed from My in finally so that it does not stay in the machine store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

public class CertificateTests
{
    [Fact]
    public void ImportPfxPutsTheCertificateInTheStoreAndExportWritesItsPublicPart()
    {
        using (Pki pki = new Pki())
        {
            // As the Import PFX and Export handlers run them.
            var lines = new List<string>();
            GatewayOperations operations = new GatewayOperations(lines.Add, null);
            // The wrong password is tried first, so its failure is checked before any import has
            // put the certificate in the store.
            Assert.ThrowsAny<CryptographicException>(() => operations.ImportPfx(pki.Pfx, "wrong"));
            try
            {
                Assert.Equal(pki.Thumbprint, operations.ImportPfx(pki.Pfx, "test"));
                Assert.Equal(pki.Thumbprint, Sys.MachineCertificate(pki.Thumbprint).Thumbprint);
                string cer = Path.Combine(pki.Folder, "gateway-public.cer");
                operations.ExportPublic(pki.Thumbprint, cer);
                X509Certificate2 exported = new X509Certificate2(cer);
                Assert.Equal(pki.Thumbprint, exported.Thumbprint);
                Assert.False(exported.HasPrivateKey);
            }
            finally { Pki.Remove(StoreName.My, pki.Thumbprint); }
        }
    }
}
