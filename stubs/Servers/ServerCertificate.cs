// Stand-in for a real server certificate: a self-signed one for 127.0.0.1/localhost, made on first run and reused.
// Kept in $STANDIN_CERT_DIR (default: the data file's folder) as standin-cert.pfx and standin-cert.pem; trust-cert.sh trusts the PEM.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

static class ServerCertificate
{
    public static X509Certificate2 Load()
    {
        var dir = Environment.GetEnvironmentVariable("STANDIN_CERT_DIR")
            ?? Path.GetDirectoryName(Path.GetFullPath(Environment.GetCommandLineArgs()[1]))!;
        var pfx = Path.Combine(dir, "standin-cert.pfx");
        if (!File.Exists(pfx))
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "standin-cert.pem"), certificate.ExportCertificatePem());
            File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
    }
}
