// Stand-in for the network (the site, its short links and media host, the app's back end and the
// sign-in providers). HTTPS_PROXY points the app's HttpClient and HttpWebRequest at the proxy below,
// which tunnels each CONNECT to an in-process Kestrel server; Kestrel serves TLS with a certificate
// for the requested host, signed by a CA that is made at start and written to SSL_CERT_FILE.
// Only 127.0.0.1 is listened on.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Web;

public static class Network
{
    static int inFlight;
    static WebApplication app;

    /// <summary>Requests being answered right now; the phone waits for 0 before it calls the screen settled.</summary>
    public static int InFlight => Volatile.Read(ref inFlight);

    /// <summary>Starts the stand-in on the proxy port, with its data kept under dataDir.</summary>
    public static void Start(int proxyPort, string caFile, string dataDir)
    {
        if (app != null)
            return;
        var site = new Site(dataDir);
        var certificates = new Certificates(caFile);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0,
            listen => listen.UseHttps(https => https.ServerCertificateSelector = (_, host) => certificates.For(host ?? "localhost"))));
        app = builder.Build();
        app.Run(async context =>
        {
            Interlocked.Increment(ref inFlight);
            try { await site.Answer(context); }
            finally { Interlocked.Decrement(ref inFlight); }
        });
        app.StartAsync().GetAwaiter().GetResult();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        var kestrelPort = new Uri(address).Port;

        var proxy = new TcpListener(IPAddress.Loopback, proxyPort);
        proxy.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await proxy.AcceptTcpClientAsync();
                _ = Tunnel(client, kestrelPort);
            }
        });
    }

    /// <summary>
    /// The CONNECT target is never read. Every tunnel goes to the one local Kestrel server,
    /// whatever host and port were asked for, where a real proxy would connect to the named host.
    /// </summary>
    static async Task Tunnel(TcpClient client, int kestrelPort)
    {
        using (client)
        {
            var stream = client.GetStream();
            var header = new StringBuilder();
            var one = new byte[1];
            while (!header.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
                header.Append((char)one[0]);
            if (!header.ToString().StartsWith("CONNECT "))
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"));
                return;
            }
            using var server = new TcpClient();
            await server.ConnectAsync(IPAddress.Loopback, kestrelPort);
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
            var serverStream = server.GetStream();
            await Task.WhenAny(stream.CopyToAsync(serverStream), serverStream.CopyToAsync(stream));
        }
    }

    class Certificates
    {
        readonly X509Certificate2 ca;
        readonly Dictionary<string, X509Certificate2> hosts = new();

        public Certificates(string caFile)
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=Stand-in network CA", key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(caFile)));
            File.WriteAllText(caFile, ca.ExportCertificatePem() + "\n");
        }

        /// <summary>
        /// Any host name gets a certificate here, so a host the real network does not have still
        /// completes TLS and then gets whatever Site answers for it.
        /// </summary>
        public X509Certificate2 For(string host)
        {
            lock (hosts)
            {
                if (hosts.TryGetValue(host, out var known))
                    return known;
                using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(host);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                var serial = RandomNumberGenerator.GetBytes(12);
                using var signed = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), serial);
                var pfx = signed.CopyWithPrivateKey(key).Export(X509ContentType.Pfx);
                return hosts[host] = X509CertificateLoader.LoadPkcs12(pfx, null);
            }
        }
    }
}
