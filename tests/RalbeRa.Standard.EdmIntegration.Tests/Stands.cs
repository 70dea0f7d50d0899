/*
 * Starts a fresh web application on a free loopback port for a single test, and supplies static
 * builders for adapter options, signers and documents. Diadoc and DhGateway each pass a stub
 * program's Build delegate to the constructor, which chooses the port, starts the app and
 * publishes Url. Tests hand Url to the options builders, then FromFactory turns those options into
 * an adapter through the real factory. Base64 and Text turn returned streams into strings for
 * assertions.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using RalbeRa.Standard.EdmIntegration.AdapterFactory;
using RalbeRa.Standard.EdmIntegration.Adapters;
using RalbeRa.Standard.EdmIntegration.DataModel;
using RalbeRa.Standard.EdmIntegration.Interfaces;

namespace RalbeRa.Standard.EdmIntegration.Tests
{
    /// <summary>
    /// A stand-in server started on a free loopback port for one test, with fresh state.
    /// </summary>
    public sealed class Stand : IAsyncDisposable
    {
        private readonly WebApplication app;
        public string Url { get; }

        private Stand(Func<string[], WebApplication> build)
        {
            // Port 0 makes the OS assign a free port; the listener is stopped right away so the
            // app can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The port number as text is the only element of the argument array given to Build.
            app = build(new[] { port.ToString() });
            // Blocks until the app has started, because a constructor cannot await.
            app.StartAsync().GetAwaiter().GetResult();
            Url = $"http://127.0.0.1:{port}";
        }

        public static Stand Diadoc() => new(DiadocStub.Program.Build);

        public static Stand DhGateway() => new(DhGatewayStub.Program.Build);

        /// <summary>
        /// Disposing the app stops it and releases the port, so each test should dispose its Stand.
        /// </summary>
        public ValueTask DisposeAsync() => app.DisposeAsync();

        /// <summary>
        /// Login, password and box id can be overridden, for example to pass other credentials;
        /// ApiKey and EdoParticipantId stay fixed.
        /// </summary>
        public static DiadocAdapterOptions DiadocOptions(string url, string login = "buh@romashka.example", string password = "romashka-pass", string boxId = "box-romashka@diadoc.local") => new()
        {
            ApiUrl = url,
            ApiKey = "local-client",
            Login = login,
            Password = password,
            BoxId = boxId,
            EdoParticipantId = "2BM-7701000001-770101001000000000001"
        };

        public static DhGatewayAdapterOptions DhGatewayOptions(string url, string login = "operator@romashka.example", string password = "romashka-secret", string boxId = "gw-box-romashka") => new()
        {
            ApiUrl = url,
            ApiKey = "local-client",
            Login = login,
            Password = password,
            BoxId = boxId,
            EdoParticipantId = "2AE-7701000001-770101001"
        };

        /// <summary>
        /// The adapter as a caller gets it: from the factory, built from the options.
        /// </summary>
        public static AbstractEdmAdapter FromFactory(IEdmAdapterOptions options, EdmAdapters kind)
        {
            // The factory holds just this one options entry, and InitAdapters is called before
            // GetEdmAdapter.
            var factory = new AdapterFactory.AdapterFactory(new AdapterFactoryOptions(new List<IEdmAdapterOptions> { options }));
            factory.InitAdapters();
            return factory.GetEdmAdapter(kind);
        }

        public static Signer Person() => new()
        {
            Surname = "Иванов",
            FirstName = "Пётр",
            Patronymic = "Сергеевич",
            Position = "Директор",
            Inn = "7701000001"
        };

        /// <summary>
        /// Unlike Person, there is no Patronymic, and Certificate is the Base64 form of fixed UTF-8
        /// bytes.
        /// </summary>
        public static Signer WithCertificate() => new()
        {
            Surname = "Иванов",
            FirstName = "Пётр",
            Position = "Директор",
            Inn = "7701000001",
            Certificate = Convert.ToBase64String("certificate-bytes"u8.ToArray()),
            CertificateThumbprint = "A1B2C3D4"
        };

        /// <summary>
        /// A null customId concatenates as empty, giving file names ".xml" and ".sig".
        /// </summary>
        public static Document Doc(DocumentType type, string text, string customId = null) => new()
        {
            DocumentType = type,
            Content = System.Text.Encoding.UTF8.GetBytes(text),
            FileName = customId + ".xml",
            CustomId = customId,
            DocumentStatus = DocumentStatus.SIGN_REQUIRED,
            Signature = new Signature { Content = "sender-signature"u8.ToArray(), FileName = customId + ".sig" }
        };

        /// <summary>
        /// ToArray copies the stream's entire contents whatever its Position is.
        /// </summary>
        public static string Base64(MemoryStream stream) => Convert.ToBase64String(stream.ToArray());

        public static string Text(MemoryStream stream) => System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }
}
