// Part of the host stand-ins: a small web server on 127.0.0.1 (any free port) for the licence server
// and Bitly stand-ins, over HTTPS with a self-signed certificate that this machine's user trusts, or over HTTP.
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PowerMarketingAutomation.Host
{
    public abstract class LoopbackServer : IDisposable
    {
        private const string CertificateSubject = "CN=127.0.0.1, O=Power Marketing Automation host stand-in";
        private readonly WebApplication _app;

        protected LoopbackServer(bool https)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 0, listen =>
            {
                if (https)
                    listen.UseHttps(TrustedCertificate());
            }));
            _app = builder.Build();
            _app.Run(Handle);
            _app.StartAsync().GetAwaiter().GetResult();
            Address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        }

        /// <summary>The base address, e.g. https://127.0.0.1:41234</summary>
        public string Address { get; }

        protected abstract System.Threading.Tasks.Task Handle(HttpContext context);

        public void Dispose()
        {
            _app.StopAsync().GetAwaiter().GetResult();
        }

        private static X509Certificate2 TrustedCertificate()
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                var found = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, CertificateSubject, false)
                    .OfType<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(1));
                if (found != null)
                    return found;

                using (var rsa = RSA.Create(2048))
                {
                    var request = new CertificateRequest(CertificateSubject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var names = new SubjectAlternativeNameBuilder();
                    names.AddIpAddress(IPAddress.Loopback);
                    names.AddDnsName("localhost");
                    request.CertificateExtensions.Add(names.Build());
                    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                    using (var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                    {
                        var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
                        store.Add(certificate);
                        return certificate;
                    }
                }
            }
        }
    }
}
