// The stand-in's HTTPS certificate, for the clients that take only https origins (the Shopify and Etsy gateway
// clients, the update check). When --urls names an https address, a certificate for 127.0.0.1 (and for the hosts the
// program fixes: updates.example, www.etsy.com and backend.example, which tries point at 127.0.0.1 through the hosts
// file) is made at start, signed by itself, and written as PEM to the file named by --CertificateFile (by default
// stand-in-cert.pem beside the server's build output); the client's run trusts that file (SSL_CERT_FILE=<file>, or a
// handler that trusts it).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace StandInServer;

public static class StandInCertificate
{
    public static void UseStandInCertificate(this WebApplicationBuilder builder)
    {
        if (builder.Configuration["urls"]?.Contains("https://", StringComparison.OrdinalIgnoreCase) != true)
            return;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("updates.example");
        names.AddDnsName("www.etsy.com");
        names.AddDnsName("backend.example");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
        var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        File.WriteAllText(builder.Configuration["CertificateFile"] ?? Path.Combine(AppContext.BaseDirectory, "stand-in-cert.pem"),
            certificate.ExportCertificatePem());
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
    }
}
