// STAND-IN support shared by the local stand-in servers in stubs/: the request lock, token check,
// sign-in, routing, zip archives and error replies. Compiled into each stand-in project.
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace Stubs
{
    internal class HttpError : Exception
    {
        public int Status { get; }
        public HttpError(int status, string message) : base(message) { Status = status; }
    }

    /// <summary>
    /// Every request runs under one lock over the stand-in's state. A handler reads its parameters
    /// by name, from the route first and then from the query string.
    /// </summary>
    internal abstract class StubBase<TUser> where TUser : class
    {
        protected WebApplication App { get; private set; }

        /// <summary>
        /// Client keys the seed allows; tokens issued at sign-in.
        /// </summary>
        protected readonly HashSet<string> ApiClients = new();
        private readonly Dictionary<string, TUser> tokens = new();

        /// <summary>
        /// args[0]: port on 127.0.0.1; args[1] (optional): seed file path, by default the named file
        /// beside the stand-in.
        /// </summary>
        public static WebApplication Build(string[] args, string seedFile, string signInPath, Func<string, StubBase<TUser>> create)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://127.0.0.1:{int.Parse(args[0])}");
            var app = builder.Build();
            create(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, seedFile)).Map(app, signInPath);
            return app;
        }

        /// <summary>
        /// Returns the signed-in user of the request or throws HttpError 401.
        /// </summary>
        protected abstract TUser Authorize(HttpContext ctx);

        private void Map(WebApplication app, string signInPath)
        {
            App = app;
            app.Use(async (ctx, next) =>
            {
                if (ctx.Request.Path != signInPath)
                {
                    try
                    {
                        lock (this) ctx.Items["user"] = Authorize(ctx);
                    }
                    catch (HttpError e)
                    {
                        ctx.Response.StatusCode = e.Status;
                        await ctx.Response.WriteAsync(e.Message);
                        return;
                    }
                }
                await next(ctx);
            });
            MapRoutes();
        }

        protected abstract void MapRoutes();

        protected void Get(string path, Func<Func<string, string>, TUser, IResult> handler)
        {
            App.MapGet(path, ctx => Handle(ctx, (q, u) => handler(q, u)));
        }

        protected void Post(string path, Func<Func<string, string>, TUser, byte[], IResult> handler)
        {
            App.MapPost(path, async ctx =>
            {
                using var ms = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(ms);
                var body = ms.ToArray();
                await Handle(ctx, (q, u) => handler(q, u, body));
            });
        }

        private Task Handle(HttpContext ctx, Func<Func<string, string>, TUser, IResult> handler)
        {
            IResult result;
            lock (this)
            {
                try
                {
                    result = handler(name => ctx.Request.RouteValues.TryGetValue(name, out var v) ? v?.ToString() : ctx.Request.Query[name].ToString(),
                        ctx.Items["user"] as TUser);
                }
                catch (HttpError e)
                {
                    result = Results.Text(e.Message, statusCode: e.Status);
                }
                catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or XmlException or NullReferenceException or InvalidOperationException)
                {
                    result = Results.Text("Неверный запрос: " + e.Message, statusCode: 400);
                }
            }
            return result.ExecuteAsync(ctx);
        }

        /// <summary>
        /// Signs in a user whose login and password matched, when the client key is known.
        /// </summary>
        protected IResult SignIn(string clientKey, TUser user)
        {
            lock (this)
            {
                if (!ApiClients.Contains(clientKey)) return Results.Text("Неизвестный ключ клиента", statusCode: 401);
                if (user == null) return Results.Text("Неверный логин или пароль", statusCode: 401);
                var token = Guid.NewGuid().ToString("N");
                tokens[token] = user;
                return Results.Text(token, "text/plain");
            }
        }

        protected TUser UserOfToken(string token) => tokens.GetValueOrDefault(token ?? "");

        protected static byte[] ZipOf(IEnumerable<(string name, byte[] data)> entries)
        {
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            {
                foreach (var (name, data) in entries)
                {
                    using var s = zip.CreateEntry(name).Open();
                    s.Write(data);
                }
            }
            return ms.ToArray();
        }

        protected static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8);

        protected static IResult Xml(XDocument doc) => Results.Text(doc.Declaration + doc.ToString(), "application/xml", Encoding.UTF8);

        protected static JsonNode Parse(byte[] body) => JsonNode.Parse(body) ?? throw new HttpError(400, "Пустое тело запроса");
    }
}
