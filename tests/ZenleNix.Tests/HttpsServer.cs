using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace ZenleNix.Tests
{
    /// <summary>
    /// A local https server, with the self-signed certificate in localhost.pfx, that answers every
    /// request with the given body and then closes the connection, stating the given length or none.
    /// </summary>
    internal sealed class HttpsServer : IDisposable
    {
        public static readonly X509Certificate2 Certificate = new X509Certificate2(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "localhost.pfx"), "");

        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public HttpsServer(byte[] body, long? statedLength)
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    using (var client = await listener.AcceptTcpClientAsync())
                    using (var stream = new SslStream(client.GetStream()))
                    {
                        await stream.AuthenticateAsServerAsync(Certificate);
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
                        {
                        }
                        var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\n"
                            + (statedLength == null ? "" : "Content-Length: " + statedLength + "\r\n") + "\r\n");
                        await stream.WriteAsync(head, 0, head.Length);
                        await stream.WriteAsync(body, 0, body.Length);
                    }
                }
            });
        }

        public string Address => "https://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/evlavel.zip";

        /// <summary>
        /// Trusts this server's certificate, and no other, for the https requests of the code under test.
        /// </summary>
        public static void TrustCertificate()
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                certificate.GetCertHashString() == Certificate.GetCertHashString();
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
