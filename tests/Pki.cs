using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

/// <summary>
/// A CA and its server certificate for rdg01.example.com, made with openssl in a folder of their
/// own: ca.crt, leaf.crt, and leaf.pfx with its key (password "test", in the legacy encryption
/// that Mono imports).
/// </summary>
internal sealed class Pki : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    public readonly string Thumbprint, CaThumbprint;

    public Pki()
    {
        Directory.CreateDirectory(Folder);
        Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 30 -subj /CN=Test-CA -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign");
        Run("openssl", "req -newkey rsa:2048 -nodes -keyout leaf.key -out leaf.csr -subj /CN=rdg01.example.com");
        File.WriteAllText(Path.Combine(Folder, "ext.cnf"), "subjectAltName=DNS:rdg01.example.com\nextendedKeyUsage=serverAuth\n");
        Run("openssl", "x509 -req -in leaf.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out leaf.crt -days 20 -extfile ext.cnf");
        Run("openssl", "pkcs12 -export -in leaf.crt -inkey leaf.key -out leaf.pfx -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
        Thumbprint = new X509Certificate2(Path.Combine(Folder, "leaf.crt")).Thumbprint;
        CaThumbprint = new X509Certificate2(Path.Combine(Folder, "ca.crt")).Thumbprint;
    }

    public string Pfx { get { return Path.Combine(Folder, "leaf.pfx"); } }

    /// <summary>Runs a tool in the folder and expects it to succeed.</summary>
    public void Run(string program, string arguments)
    {
        using (Process p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, program + " " + arguments + "\n" + output);
        }
    }

    /// <summary>Takes the certificate out of the machine's store again.</summary>
    public static void Remove(StoreName name, string thumbprint)
    {
        X509Store store = new X509Store(name, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        foreach (X509Certificate2 c in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false)) store.Remove(c);
        store.Close();
    }

    public void Dispose() { Directory.Delete(Folder, true); }
}
