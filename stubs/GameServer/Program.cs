// Stand-in for the game's server: an ASP.NET Core minimal API, in memory, bound to 127.0.0.1,
// answering the calls of DoDaWord.Common.Model.WebApiClient with the JSON shapes of
// DoDaWord.Common.WebApi (Newtonsoft.Json, enums as numbers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DoDaWord.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

// WebApi.cs (linked from src) says `using DoDaWord.Common.IO;`; the app declares that namespace
// in src/Common/IO, which this project doesn't compile, so it is declared here (empty).
namespace DoDaWord.Common.IO
{
}

namespace GameServer
{
    public static class Program
    {
        public const string DefaultUrl = "http://127.0.0.1:5080";

        public static void Main(string[] args)
        {
            string url = DefaultUrl;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--urls" && i + 1 < args.Length)
                {
                    url = args[i + 1];
                }
                else if (args[i].StartsWith("--urls="))
                {
                    url = args[i].Substring("--urls=".Length);
                }
            }
            // ASP.NET's --urls may list several (";"); the first one is used.
            url = url.Split(';')[0];
            WebApplication app = GameServerHost.Create(url);
            app.Run();
        }
    }

    /// <summary>Builds the server stand-in: all routes, a GameStore singleton, bound to 127.0.0.1.</summary>
    public static class GameServerHost
    {
        public const string SessionCookie = "DoDaWordSession";

        private static readonly JsonSerializerSettings s_jsonOut = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// The app for url (e.g. "http://127.0.0.1:5080", port 0 for a free one); any host is
        /// replaced by 127.0.0.1. Start it with StartAsync/Run; BaseUrl tells where it listens.
        /// </summary>
        public static WebApplication Create(string url)
        {
            var uri = new Uri(url);
            // The options carry no Args, so no other command-line settings reach the builder's
            // configuration. Main reads --urls by hand and passes the result in as url.
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ApplicationName = typeof(GameServerHost).Assembly.GetName().Name,
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.WebHost.UseUrls("http://127.0.0.1:" + uri.Port);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSingleton<GameStore>();
            WebApplication app = builder.Build();
            MapRoutes(app);
            return app;
        }

        /// <summary>Where a started app listens, with a trailing slash: "http://127.0.0.1:PORT/".</summary>
        public static string BaseUrl(WebApplication app)
        {
            string address = app.Services.GetRequiredService<IServer>().Features
                .Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? app.Urls.First();
            return address.TrimEnd('/') + "/";
        }

        private static void MapRoutes(WebApplication app)
        {
            app.MapGet("/api/users", (HttpContext context, GameStore store) =>
            {
                string candidate = context.Request.Query["candidateName"];
                string search = context.Request.Query["searchName"];
                var users = new List<WebApi.User>();
                if (candidate != null)
                {
                    users.Add(new WebApi.User { Name = store.FreeName(candidate), Password = NewPassword() });
                }
                else if (search != null)
                {
                    lock (store.SyncRoot)
                    {
                        users.AddRange(store.Users
                            .Where(x => x.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
                            .Select(x => new WebApi.User { Name = x.Name }));
                    }
                }
                return Json(new WebApi.UsersResponse { Items = users });
            });

            app.MapGet("/api/users/{name}", (string name, GameStore store) =>
            {
                WebApi.User user = store.FindUser(name);
                var users = new List<WebApi.User>();
                if (user != null)
                {
                    users.Add(new WebApi.User { Name = user.Name });
                }
                return Json(new WebApi.UsersResponse { Items = users });
            });

            app.MapPost("/api/users/register", async (HttpContext context, GameStore store) =>
            {
                WebApi.User user = await ReadAsync<WebApi.User>(context);
                string error = store.AddUser(user.Name, user.NewPassword, user.Email);
                if (error != null)
                {
                    return Json(new WebApi.UsersResponse { Errors = new[] { new WebApi.Error { StrUiError = error } } });
                }
                return Json(new WebApi.UsersResponse { Items = new List<WebApi.User> { new WebApi.User { Name = user.Name } } });
            });

            app.MapPost("/api/users/logon", async (HttpContext context, GameStore store) =>
            {
                WebApi.User user = await ReadAsync<WebApi.User>(context);
                string name = store.CheckLogon(user.Name, user.Password);
                if (name == null)
                {
                    var error = new WebApi.Error { StrUiError = "Wrong username or password." };
                    return Json(new WebApi.UsersResponse { Errors = new[] { error } });
                }
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                lock (store.SyncRoot)
                {
                    store.Sessions[token] = name;
                }
                context.Response.Cookies.Append(SessionCookie, token, new CookieOptions { HttpOnly = true, Path = "/" });
                return Json(new WebApi.UsersResponse { Items = new List<WebApi.User> { new WebApi.User { Name = name } } });
            });

            app.MapPost("/api/users/logoff", (HttpContext context, GameStore store) =>
            {
                string token = context.Request.Cookies[SessionCookie];
                if (token != null)
                {
                    lock (store.SyncRoot)
                    {
                        store.Sessions.Remove(token);
                    }
                    context.Response.Cookies.Delete(SessionCookie, new CookieOptions { Path = "/" });
                }
                return Json(new WebApi.UsersResponse { Items = new List<WebApi.User>() });
            });

            app.MapPost("/api/games", async (HttpContext context, GameStore store) =>
            {
                string user = SessionUser(context, store);
                if (user == null)
                {
                    return Json(new WebApi.GamesResponse { Errors = NotAuthenticated() });
                }
                WebApi.GamesRequest request = await ReadAsync<WebApi.GamesRequest>(context);
                return Json(new WebApi.GamesResponse { Games = store.PostGames(user, request.Games) });
            });

            app.MapGet("/api/games", (HttpContext context, GameStore store) =>
            {
                string user = SessionUser(context, store);
                if (user == null)
                {
                    return Json(new WebApi.GamesResponse { Errors = NotAuthenticated() });
                }
                IQueryCollection query = context.Request.Query;
                int count = int.TryParse(query["count"], out int n) ? n : 100;
                var ignore = new HashSet<Guid>(((string)query["ignoreGames"] ?? "")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(x => Guid.TryParse(x, out Guid g) ? g : Guid.Empty));
                bool onlyActive = query["types"] == "active";
                bool onlyIds = query["resultType"] == "onlyIds";
                return Json(new WebApi.GamesResponse { Games = store.GetGames(user, onlyActive, count, ignore, onlyIds) });
            });

            app.MapGet("/api/messages", (HttpContext context, GameStore store) =>
            {
                string user = SessionUser(context, store);
                if (user == null)
                {
                    return Json(new WebApi.MessagesResponse { Errors = NotAuthenticated() });
                }
                bool onlyIds = context.Request.Query["resultType"] == "onlyIds";
                return Json(new WebApi.MessagesResponse { Messages = store.GetMessages(user, onlyIds) });
            });

            app.MapPost("/api/messages", async (HttpContext context, GameStore store) =>
            {
                string user = SessionUser(context, store);
                if (user == null)
                {
                    return Json(new WebApi.MessagesResponse { Errors = NotAuthenticated() });
                }
                WebApi.MessagesRequest request = await ReadAsync<WebApi.MessagesRequest>(context);
                return Json(new WebApi.MessagesResponse { Messages = store.PostMessages(user, request.Messages) });
            });

            app.MapPost("/api/devicesettings/{id}", async (HttpContext context, GameStore store) =>
            {
                string user = SessionUser(context, store);
                if (user == null)
                {
                    return Json(new WebApi.GeneralResponse { Errors = NotAuthenticated() });
                }
                WebApi.RegisterPushUriRequest request = await ReadAsync<WebApi.RegisterPushUriRequest>(context);
                store.SetDeviceSettings(user, request.Items);
                return Json(new WebApi.GeneralResponse());
            });
        }

        private static string SessionUser(HttpContext context, GameStore store)
        {
            string token = context.Request.Cookies[SessionCookie];
            lock (store.SyncRoot)
            {
                return token != null && store.Sessions.TryGetValue(token, out string name) ? name : null;
            }
        }

        private static List<WebApi.Error> NotAuthenticated()
        {
            return new List<WebApi.Error>
            {
                new WebApi.Error { ErrorType = WebApi.Error.ErrorTypes.NotAuthenticated, StrUiError = "Not logged on." }
            };
        }

        // The body as T with Newtonsoft.Json, as the client writes it.
        private static async Task<T> ReadAsync<T>(HttpContext context)
        {
            using var reader = new StreamReader(context.Request.Body);
            return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync());
        }

        private static IResult Json(object value)
        {
            return Results.Content(JsonConvert.SerializeObject(value, s_jsonOut), "application/json");
        }

        private static string NewPassword()
        {
            const string chars = "abcdefghijkmnpqrstuvwxyz23456789";
            return new string(Enumerable.Range(0, 8).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
        }
    }
}
