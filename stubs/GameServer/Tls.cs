// Plain stand-in of the game's server, continued: its https side. The game's production settings (the image
// maker's queue host, https://<queueurl>/, and the live server address) only take https, so a second loopback
// port (443, as a host named without a port is asked on) takes TLS with a certificate made for 127.0.0.1 at start, and hands the plain bytes on to the server's
// own port. The engine stand-in trusts loopback certificates (this machine's own servers).
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace GameServer
{
    sealed class Tls : IDisposable
    {
        readonly TcpListener listener;
        readonly X509Certificate2 certificate;
        readonly int target;

        public int Port { get; private set; }

        public Tls(int target, int port)
        {
            this.target = target;
            listener = new TcpListener(IPAddress.Loopback, port);
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            }
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true, Name = "GameServer TLS" }.Start();
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                Task.Run(() => Relay(client));
            }
        }

        async Task Relay(TcpClient client)
        {
            try
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream()))
                using (var plain = new TcpClient())
                {
                    await ssl.AuthenticateAsServerAsync(certificate);
                    await plain.ConnectAsync(IPAddress.Loopback, target);
                    var back = plain.GetStream();
                    await Task.WhenAny(ssl.CopyToAsync(back), back.CopyToAsync(ssl));
                }
            }
            catch (Exception) { }
        }

        public void Dispose() { try { listener.Stop(); } catch (Exception) { } }
    }
}
