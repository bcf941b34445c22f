using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;

namespace MiroRix.Tests;

/// <summary>The stand-in server on 127.0.0.1, as its README starts it.</summary>
public static class StandIn
{
    public static async Task<WebApplication> StartAsync(string url, params string[] args)
    {
        // The caller's arguments follow --urls.
        var server = StandInServer.Program.Build(["--urls", url, .. args]);
        await server.StartAsync();
        return server;
    }

    /// <summary>Over https on a free port, with clients that trust its own certificate as a run does through SSL_CERT_FILE.</summary>
    public static async Task<(WebApplication Server, Func<HttpClient> Client)> StartHttpsAsync(params string[] args)
    {
        var certificate = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cert.pem");
        // Port 0 lets the system pick a free port. The certificate file is read only when a client
        // is made, after the server has started.
        var server = await StartAsync("https://127.0.0.1:0", ["--CertificateFile", certificate, .. args]);
        return (server, () =>
        {
            // Redirects are not followed, so a test sees them as answers.
            var handler = new SocketsHttpHandler { AllowAutoRedirect = false };
            handler.SslOptions.CertificateChainPolicy = new X509ChainPolicy { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck };
            handler.SslOptions.CertificateChainPolicy.CustomTrustStore.Add(X509Certificate2.CreateFromPem(File.ReadAllText(certificate)));
            return new HttpClient(handler) { BaseAddress = new Uri(server.Urls.Single()) };
        });
    }

    /// <summary>A port of 127.0.0.1 on which nothing listens.</summary>
    public static int ClosedPort()
    {
        // The port is free when returned, but nothing reserves it afterwards.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
