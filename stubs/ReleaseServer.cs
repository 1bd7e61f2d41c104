// Stand-in for the release server behind AppUpdates.ManifestUrl, which these machines can't reach.
// It listens on 127.0.0.1 only and answers as an HTTP proxy: a CONNECT to the manifest's host on
// port 443 opens a TLS tunnel with a self-signed certificate for that host, over which GET on the
// manifest's path returns the manifest text it was handed and any other path 404. A caller points
// HttpClient.DefaultProxy at ProxyAddress; the certificate is trusted for the current user while
// the server runs and removed again by Dispose.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace JobFlowCRM.Stubs;

public sealed class ReleaseServer : IDisposable
{
    private readonly Uri _manifestUri = new(AppUpdates.ManifestUrl);
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _certificate;
    private readonly string _subject;

    public ReleaseServer()
    {
        _subject = "CN=" + _manifestUri.Host + ", O=JobFlowCRM release server stand-in";
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(_subject, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(_manifestUri.Host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        _certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            RemoveOwnCertificates(store);
            store.Add(X509CertificateLoader.LoadCertificate(_certificate.RawData));
        }
        _listener.Start();
        _ = AcceptAsync();
    }

    public string Manifest { get; set; } = "";

    /// <summary>The request line and headers of the last request made through the tunnel.</summary>
    public string LastRequest { get; private set; } = "";

    public Uri ProxyAddress => new("http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/");

    public void Dispose()
    {
        _listener.Stop();
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        RemoveOwnCertificates(store);
        _certificate.Dispose();
    }

    private void RemoveOwnCertificates(X509Store store)
    {
        foreach (var old in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, _subject, false)) store.Remove(old);
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception error) when (error is SocketException or ObjectDisposedException) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var connect = await ReadHeadAsync(stream);
                if (!connect.StartsWith("CONNECT " + _manifestUri.Host + ":443 ", StringComparison.OrdinalIgnoreCase))
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                    return;
                }
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                using var tls = new SslStream(stream);
                await tls.AuthenticateAsServerAsync(_certificate);
                var request = await ReadHeadAsync(tls);
                LastRequest = request;
                var found = request.StartsWith("GET " + _manifestUri.AbsolutePath + " HTTP/", StringComparison.Ordinal);
                var body = Encoding.UTF8.GetBytes(found ? Manifest : "Not found");
                var head = $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                await tls.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(body).ToArray());
            }
            catch (Exception error) when (error is IOException or AuthenticationException or SocketException) { }
        }
    }

    /// <summary>Reads up to and including the blank line that ends an HTTP head.</summary>
    private static async Task<string> ReadHeadAsync(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (await stream.ReadAsync(one) == 0) throw new IOException("The connection closed before the request was complete.");
            head.Append((char)one[0]);
        }
        return head.ToString();
    }
}
