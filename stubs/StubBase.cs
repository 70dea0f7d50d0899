// STAND-IN support shared by the local stand-in servers in stubs/: the request lock, token check,
// routing and error replies. Compiled into each stand-in project.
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

        protected static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8);

        protected static IResult Xml(XDocument doc) => Results.Text(doc.Declaration + doc.ToString(), "application/xml", Encoding.UTF8);

        protected static JsonNode Parse(byte[] body) => JsonNode.Parse(body) ?? throw new HttpError(400, "Пустое тело запроса");
    }
}
