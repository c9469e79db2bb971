/*
 * Each call builds a WebApi request, sends it with Newtonsoft.Json through an IHttpClient from
 * DependencyService, and reads back a WebApi response. An error list in that response becomes an
 * exception, either directly or through HandleErrors, which allows one re-logon on
 * NotAuthenticated. User-specific calls first compare the user with the static _s_lastUsedUsername
 * and call Logon only when it differs, so that field, shared by every instance, decides whether a
 * logon is sent. Games and messages are fetched in two passes, ids first and full objects only
 * when ApiTranscoder reports a difference, and are merged into the caller's collections in place.
 */
using DoDaWord.Common.IO;
using DoDaWord.Common.Parser;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace DoDaWord.Common.Model
{
    /// <summary>
    /// WebApiClient talks to the game server's ASP.NET WebApi over HTTP: users, logon,
    /// games, messages and push addresses.
    /// </summary>
    public class WebApiClient
    {
        public string LastError { get; private set; }
        public IMsgBoxMgr MsgBoxMgr { get; private set; }

        /// <summary>
        /// Relative paths such as "api/games" are appended to this string directly, so it has to
        /// include the trailing separator.
        /// </summary>
        private string _serverUri;
        /// <summary>
        /// Long-lived client created in the constructor and used only by GetNewUserAsync; every
        /// other method creates and disposes its own client per call. Dispose sets it to null.
        /// </summary>
        private IHttpClient _webClient;
        private object _lockGames = new object();
        /// <summary>
        /// Static, so shared by all instances: holds the name returned by the last successful
        /// Logon, or empty before any; methods log on again only when the requested user differs
        /// from it.
        /// </summary>
        private static string _s_lastUsedUsername = "";

        public WebApiClient(string serverUri, IMsgBoxMgr msgBoxMgr)
        {
            _webClient = DependencyService.Get<IHttpClientMgr>().Create();
            MsgBoxMgr = msgBoxMgr;
            LastError = "";
            _serverUri = serverUri;
        }

        /// <summary>
        /// Asks the server for the user proposed by a candidate user name and returns the
        /// first user it sends back.
        /// </summary>
        public async System.Threading.Tasks.Task<WebApi.User> GetNewUserAsync(string candidateName)
        {
            // The candidate name is escaped so that characters such as spaces or '&' cannot break
            // the query string.
            string uri = _serverUri + "api/users?candidateName=" + Uri.EscapeDataString(candidateName);
            // Uses the shared _webClient, so this call fails with a null reference once Dispose
            // has run.
            string response = await _webClient.GetAsync(uri);
            WebApi.UsersResponse deserializedResponse =
            JsonConvert.DeserializeObject<WebApi.UsersResponse>(response);
            // First() throws when the response holds no items.
            WebApi.User result = deserializedResponse.Items.First();
            return result;
        }

        public void Dispose()
        {
            // Logoff is started on the thread pool and not awaited, so Dispose returns before it
            // completes; Logoff uses its own client and swallows its errors, so disposing
            // _webClient below does not affect it.
            Task.Run(async () =>
            {
                await Logoff();
            });
            if (_webClient != null)
            {
                _webClient.Dispose();
                _webClient = null;
            }
        }

        public async System.Threading.Tasks.Task<WebApi.User> RegisterUserAsync(string name, string password, string email)
        {
            const string url = "api/users/register";
            // The register request carries the chosen password in NewPassword and leaves Password
            // null.
            WebApi.User webApiUser = new WebApi.User { Name = name, Password = null, NewPassword = password, Email = email };
            string json = JsonConvert.SerializeObject(webApiUser);
            IHttpClientMgr httpClientMgr = DependencyService.Get<IHttpClientMgr>();
            using IHttpClient httpClient = httpClientMgr.Create();
            string response = await httpClient.PostAsync(_serverUri + url, "application/json", json);
            WebApi.UsersResponse webApiResponse = JsonConvert.DeserializeObject<WebApi.UsersResponse>(response);
            // Any server error aborts with the first error's UI text; further errors are not
            // included in the exception.
            if (webApiResponse.Errors?.Any() == true)
            {
                throw new Exception(webApiResponse.Errors.First().StrUiError);
            }
            // Returns the locally built request object rather than a user read from the response,
            // so it still carries the password in NewPassword.
            return webApiUser;
        }

        public async System.Threading.Tasks.Task<ICollection<Message>> GetMessagesAsync(
            ICollection<Message> messages,
            string name,
            string password)
        {
            using (IHttpClient webClient = DependencyService.Get<IHttpClientMgr>().Create())
            {
                // Logs on only when the user differs from the last logged-on name; a Logon failure
                // propagates before any fetch starts.
                if (_s_lastUsedUsername != name)
                {
                    await Logon(name, password);
                }
                try
                {
                    bool shouldGet = true;
                    // Two-pass loop: the first pass asks only for ids, and the second pass, for
                    // full messages, runs only if the id pass left shouldGet true. It relies on
                    // OnlyIds preceding Full in ResultTypes.
                    for (ApiTranscoder.ResultTypes getType = ApiTranscoder.ResultTypes.OnlyIds;
                        getType <= ApiTranscoder.ResultTypes.Full && shouldGet;
                        getType++)
                    {
                        // Gives "api/messages?&resultType=onlyIds" on the id pass and
                        // "api/messages?" on the full pass.
                        string onlyIds = (getType == ApiTranscoder.ResultTypes.OnlyIds) ? "&resultType=onlyIds" : "";
                        WebApi.MessagesResponse response = JsonConvert.DeserializeObject<WebApi.MessagesResponse>(
                            await webClient.GetAsync(_serverUri + string.Format("api/messages?" + onlyIds))
                        );

                        if (response.Errors?.Any() == true)
                        {
                            // All errors are joined into one message, e.g. two errors give two
                            // "ErrorType:... StrUiError:..." blocks separated by blank lines.
                            throw new System.Exception(string.Join("", from x in response.Errors
                                                                       select "ErrorType:" + x.ErrorType + "  StrUiError:" + x.StrUiError + "\r\n\r\n"));
                        }

                        if (getType == ApiTranscoder.ResultTypes.OnlyIds)
                        {
                            shouldGet = true;

                            ApiTranscoder apiTranscoder = new ApiTranscoder
                            {
                                Place = ApiTranscoder.Places.Client,
                                Username = name,
                                ResultType = ApiTranscoder.ResultTypes.OnlyIds
                            };

                            // A null message list is treated as empty, so every local message
                            // without a negative Id is then dropped.
                            var ids = from x in (response.Messages?? WebApi.MessagesResponse.MessagesEmpty) select x.Id;
                            var idsLookup = ids.ToLookup(x => x);
                            // Keeps local messages whose Id the server still lists plus any with a
                            // negative Id; all others are removed from the caller's collection.
                            List<Message> remainingMessages = (from x in messages where idsLookup.Contains(x.Id) || x.Id < 0 select x).ToList();
                            if(remainingMessages.Count != messages.Count)
                            {
                                // Rewrites the caller's collection in place, which requires
                                // messages to actually be a List<Message> for the cast below.
                                messages.Clear();
                                ((List<Message>)messages).AddRange(remainingMessages);
                            }

                            // Merges the id-only results; the transcoder's ObjectsDiffer result
                            // then decides whether the full pass runs.
                            apiTranscoder.ApiMessagesToMessages(response.Messages, messages);
                            shouldGet = apiTranscoder.ObjectsDiffer;
                        }
                        else
                        {
                            ApiTranscoder apiTranscoder = new ApiTranscoder
                            {
                                Place = ApiTranscoder.Places.Client,
                                Username = name
                            };
                            // Full pass: merges the complete server messages into the same
                            // collection.
                            apiTranscoder.ApiMessagesToMessages(response.Messages, messages);
                        }
                    }

                    return messages;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        internal async Task SendMessagesAsync(ICollection<Message> messages, string myUsername, string myPassword)
        {
            try
            {
                // An empty collection sends nothing and does not log on.
                if (messages.Any())
                {
                    using (IHttpClient webClient = DependencyService.Get<IHttpClientMgr>().Create())
                    {
                        if (_s_lastUsedUsername != myUsername)
                        {
                            await Logon(myUsername, myPassword);
                        }

                        WebApi.MessagesRequest messagesRequest = new WebApi.MessagesRequest();
                        ApiTranscoder apiTranscoder = new ApiTranscoder
                        {
                            Place = ApiTranscoder.Places.Client,
                            Username = myUsername
                        };
                        messagesRequest.Messages = apiTranscoder.MessagesToApiMessages(messages, null);
                        // With GetJsonSerializerSettings, null properties are omitted and
                        // TileAndStateJsonConverter handles the values it converts.
                        string reqStr = JsonConvert.SerializeObject(messagesRequest, GetJsonSerializerSettings());

                        WebApi.MessagesResponse response = JsonConvert.DeserializeObject<WebApi.MessagesResponse>(
                        await webClient.PostAsync(_serverUri + "api/messages", "application/json", reqStr));

                        if (response.Errors?.Any() == true)
                        {
                            throw new System.Exception(string.Join("", from x in response.Errors
                                                                       select "ErrorType:" + x.ErrorType + "  StrUiError:" + x.StrUiError + "\r\n\r\n"));
                        }

                        apiTranscoder = new ApiTranscoder
                        {
                            Place = ApiTranscoder.Places.Client,
                            Username = myUsername
                        };
                        // The reply's messages are merged back into the caller's collection
                        // through a fresh client-side transcoder.
                        apiTranscoder.ApiMessagesToMessages(response.Messages, messages);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// A new settings object is built on each call: indented output, null values left out, and
        /// TileAndStateJsonConverter registered.
        /// </summary>
        private static JsonSerializerSettings GetJsonSerializerSettings()
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
            };
            settings.Converters.Add(new TileAndStateJsonConverter());
            return settings;
        }

        /// <summary>
        /// Searches users by part of a name; unlike the game and message calls, no logon check is
        /// made first.
        /// </summary>
        internal async Task<IEnumerable<string>> GetOpponentCandidates(string partOfUsername)
        {
            using (IHttpClient webClient = DependencyService.Get<IHttpClientMgr>().Create())
            {
                var response = JsonConvert.DeserializeObject<WebApi.UsersResponse>(
                await webClient.GetAsync(_serverUri + "api/users?searchName=" + Uri.EscapeDataString(partOfUsername)));

                // The query is lazy, but it reads the already deserialized response, so
                // enumerating it later needs no further HTTP call.
                return from x in response.Items select x.Name;
            }
        }

        internal async Task<string> GetUser(string userName)
        {
            using (IHttpClient webClient = DependencyService.Get<IHttpClientMgr>().Create())
            {
                var response = JsonConvert.DeserializeObject<WebApi.UsersResponse>(
                    await webClient.GetAsync(_serverUri + "api/users/" + Uri.EscapeDataString(userName)));

                // Returns "" when the server lists no user or the first user has no name.
                return response.Items.FirstOrDefault()?.Name ?? "";
            }
        }

        public async Task<string> Logon(string name, string password)
        {
            const string url = "api/users/logon";
            // Only name and password are sent; a server error throws its first UI text and leaves
            // _s_lastUsedUsername unchanged.
            string json = JsonConvert.SerializeObject(new WebApi.User { Name = name, Password = password });
            using (IHttpClient webClient = DependencyService.Get<IHttpClientMgr>().Create())
            {
                string response = await webClient.PostAsync(_serverUri + url, "application/json", json);
                WebApi.UsersResponse webApiResponse = JsonConvert.DeserializeObject<WebApi.UsersResponse>(response);
                if (webApiResponse.Errors?.Any() == true)
                {
                    throw new Exception(webApiResponse.Errors.First().StrUiError);
                }
                // The stored and returned name is the one the server sends back, not necessarily
                // the string passed in; later calls compare their user against this value.
                name = webApiResponse.Items.First().Name;
                _s_lastUsedUsername = name;
                return name;
            }
        }

        public async System.Threading.Tasks.Task Logoff()
        {
            const string url = "api/users/logoff";
            try
            {
                // Sends an empty user; any failure, including network errors, is swallowed, so
                // logoff is best effort.
                string json = JsonConvert.SerializeObject(new WebApi.User { Name = "", Password = "" });
                using (IHttpClient webClient = DependencyService.Get<IHttpClientMgr>().Create())
                {
                    await webClient.PostAsync(_serverUri + url, "application/json", json);
                }
            }
            catch (Exception) { }
        }


        public async System.Threading.Tasks.Task PostGamesAsync(ICollection<Game> gamesToSend, Settings settings)
        {
            foreach (var g in gamesToSend)
            {
                // Each game is stamped before sending, and the stamp is cleared only when the
                // whole send succeeds. Because every exception is swallowed below, games that
                // still carry a time after this call were not confirmed by the server.
                g.TriedSendingAtTime = DateTime.Now;
            }

            try
            {
                using (IHttpClient webClient = DependencyService.Get<IHttpClientMgr>().Create())
                {
                    if (_s_lastUsedUsername != settings.Username)
                    {
                        await Logon(settings.Username, settings.Password);
                    }

                    // At most two posts. A NotAuthenticated reply on the first post makes
                    // HandleErrors log on again, and the request is sent once more. Any other
                    // error, or an error on the second post, throws from HandleErrors.
                    int retryCount = 0;
                    while (retryCount < 2)
                    {
                        string uri = _serverUri + "api/games";
                        WebApi.GamesRequest gamesRequest = new WebApi.GamesRequest();

                        ApiTranscoder apiTranscoder = new ApiTranscoder
                        {
                            Place = ApiTranscoder.Places.Client,
                            Username = settings.Username
                        };

                        // The request is rebuilt on every attempt from the current gamesToSend.
                        gamesRequest.Games = apiTranscoder.GamesToApiGames(gamesToSend, null);

                        JsonSerializerSettings jss = new JsonSerializerSettings
                        {
                            Formatting = Newtonsoft.Json.Formatting.Indented,
                            NullValueHandling = NullValueHandling.Ignore,
                        };

                        jss.Converters.Add(new TileAndStateJsonConverter());

                        string reqStr = JsonConvert.SerializeObject(gamesRequest, jss);

                        WebApi.GamesResponse response = JsonConvert.DeserializeObject<WebApi.GamesResponse>(
                            await webClient.PostAsync(uri, "application/json", reqStr));

                        if (response.Errors?.Count() > 0)
                        {
                            await HandleErrors(response.Errors, settings.Username, settings.Password, retryCount);
                            retryCount++;

                        }
                        else
                        {
                            // Example: NotAuthenticated on the first post gives a re-logon and
                            // retryCount 1; success on the second post sets retryCount to 2 and
                            // the loop ends.
                            retryCount = 2;
                            apiTranscoder = new ApiTranscoder
                            {
                                Place = ApiTranscoder.Places.Client,
                                Username = settings.Username
                            };

                            // Merges the games the server returns back into gamesToSend.
                            apiTranscoder.ApiGamesToGames(response.Games, gamesToSend);
                        }
                    }
                }
                // Reached only without an exception, that is, after a successful post.
                foreach (var g in gamesToSend)
                {
                    g.TriedSendingAtTime = null;
                }
            }
            catch (Exception) { }
        }

        // throws exception when there's no way to handle errors
        private async Task HandleErrors(IEnumerable<WebApi.Error> webApiErrors, string name, string password, int retryCount)
        {
            // Only NotAuthenticated is recoverable, and only on the first attempt (retryCount 0),
            // where a fresh Logon lets the caller resend. Any NotAuthenticated among several
            // errors qualifies, but both throws use the first error's text.
            if (webApiErrors.Any(x => x.ErrorType == WebApi.Error.ErrorTypes.NotAuthenticated))
            {
                if (retryCount == 0)
                {
                    try
                    {
                        // A Logon failure propagates unchanged to the caller.
                        await Logon(name, password);
                    }
                    catch (System.Exception) { throw; }
                }
                else
                {
                    throw new System.Exception(webApiErrors.First().StrUiError);
                }
            }
            else
            {
                throw new System.Exception(webApiErrors.First().StrUiError);
            }
        }


        public async System.Threading.Tasks.Task<List<Game>> GetGamesWithRetryAsync(List<Game> games, string name, string password)
        {
            using (IHttpClient webClient = DependencyService.Get<IHttpClientMgr>().Create())
            {
                if (_s_lastUsedUsername != name)
                {
                    await Logon(name, password);
                }

                // Up to three attempts at the two-pass fetch of at most 100 active games. Error
                // replies and caught exceptions both raise retryCount, and success sets it to 3.
                int retryCount = 0;
                while (retryCount < 3)
                {
                    try
                    {
                        bool shouldGet = true;
                        for (ApiTranscoder.ResultTypes getType = ApiTranscoder.ResultTypes.OnlyIds;
                            getType <= ApiTranscoder.ResultTypes.Full && shouldGet;
                            getType++)
                        {

                            // Games that are no longer active are sent as ignoreGames; on the full
                            // pass they are kept locally even though the server does not return
                            // them.
                            var finalGameGuids = from x in games where !x.IsActive() select x.Guid;
                            var finalGuids = finalGameGuids.ToLookup(x => x);

                            // Distinct guids joined with commas, e.g. two finished games give two
                            // guids separated by one comma; with none the parameter is left empty.
                            string finalGameGuidsStr = String.Join(",",
                                from x in finalGameGuids.ToLookup(x => x) select String.Format("{0}", x.Key));

                            string onlyIds = (getType == ApiTranscoder.ResultTypes.OnlyIds) ? "&resultType=onlyIds" : "";
                            WebApi.GamesResponse response = JsonConvert.DeserializeObject<WebApi.GamesResponse>(
                                await webClient.GetAsync(_serverUri + string.Format("api/games?types=active&username="
                                + Uri.EscapeDataString(name) + "&count=100" + onlyIds + "&ignoreGames=" + finalGameGuidsStr
                            )));

                            // An error reply raises retryCount, but the inner loop still moves on
                            // to the next result type rather than repeating this one.
                            if (response.Errors?.Count() > 0)
                            {
                                await HandleErrors(response.Errors, name, password, retryCount);
                                retryCount++;
                            }
                            else
                            {

                                if (getType == ApiTranscoder.ResultTypes.OnlyIds)
                                {
                                    shouldGet = true;
                                    ApiTranscoder apiTranscoder = new ApiTranscoder
                                    {
                                        Place = ApiTranscoder.Places.Client,
                                        Username = name,
                                        ResultType = ApiTranscoder.ResultTypes.OnlyIds
                                    };
                                    apiTranscoder.ApiGamesToGames(response.Games, games);
                                    // When the transcoder reports no difference, the full pass is
                                    // skipped, and with it the pruning and game-part step below.
                                    shouldGet = apiTranscoder.ObjectsDiffer;
                                }
                                else
                                {
                                    // A null game list counts as empty, so only negative-Id and
                                    // finished games survive the filter.
                                    List<WebApi.Game> apiGames = response.Games ?? new List<WebApi.Game>();
                                    var currentGameGuids = from x in apiGames select x.Guid;
                                    var currentGuids = currentGameGuids.ToLookup(x => x);

                                    // Keeps games the server returned, games with a negative Id,
                                    // and finished games that were excluded from the request.
                                    List<Game> remainingGames = (from x in games where currentGuids.Contains(x.Guid) || x.Id < 0 || finalGuids.Contains(x.Guid) select x).ToList();
                                    if (remainingGames.Count != games.Count)
                                    {
                                        games.Clear();
                                        games.AddRange(remainingGames);
                                    }

                                    ApiTranscoder apiTranscoder = new ApiTranscoder
                                    {
                                        Place = ApiTranscoder.Places.Client,
                                        Username = name
                                    };
                                    apiTranscoder.ApiGamesToGames(response.Games, games);

                                    // make sure gameParts lengths are adjusted
                                    foreach (var game in (from x in games where !x.GameParts.Any(y => y.Username.Equals(name)) select x).ToList())
                                    {
                                        // Every remaining game without a part for this user gets
                                        // one, built from the app version constant and the current
                                        // runtime platform.
                                        game.GameParts.Add(new GamePart(name, Globals.c_strVersion, Device.RuntimePlatform));
                                    }

                                }
                                // Set after either pass, so the for loop still finishes its
                                // remaining pass before the while loop exits.
                                retryCount = 3;
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any exception, including those from HandleErrors or Logon, costs one
                        // attempt and restarts the whole two-pass fetch; the third is rethrown.
                        retryCount++;
                        if (retryCount == 3)
                        {
                            throw ex;
                        }
                    }
                }
            }
            return games;
        }


        public async System.Threading.Tasks.Task SendPushUri(
            string inPushUri,
            PushAddrType deviceType,
            string inUserName,
            string inDeviceId,
            Settings settings)
        {
            // One device entry per request; the platform is mapped to the server's address type
            // through TypeTransformers.s_toWebApiAddrType.
            WebApi.RegisterPushUriRequest req = new WebApi.RegisterPushUriRequest
            {
                Items = new List<WebApi.DeviceSettings> {
                new WebApi.DeviceSettings {
                    PushUri = inPushUri,
                    DeviceId = inDeviceId,
                    UserName = inUserName,
                    PushAddrType = TypeTransformers.s_toWebApiAddrType[deviceType]
                }
            }
            };

            string reqStr = JsonConvert.SerializeObject(req);

            using (IHttpClient webClient = DependencyService.Get<IHttpClientMgr>().Create())
            {
                // Posted without a prior logon check. On an error reply, HandleErrors either logs
                // on again for NotAuthenticated, after which the same body is posted once more, or
                // throws.
                WebApi.GeneralResponse response = JsonConvert.DeserializeObject<WebApi.GeneralResponse>(
                    await webClient.PostAsync(_serverUri + "api/devicesettings/0", "application/json", reqStr));
                if (response.Errors?.Count() > 0)
                {
                    await HandleErrors(response.Errors, settings.Username, settings.Password, 0);
                    response = JsonConvert.DeserializeObject<WebApi.GeneralResponse>(
                        await webClient.PostAsync(_serverUri + "api/devicesettings/0", "application/json", reqStr));
                    if (response.Errors?.Count() > 0)
                    {
                        // Passing retryCount 1 makes any error from the second post throw.
                        await HandleErrors(response.Errors, settings.Username, settings.Password, 1);
                    }
                }
            }
        }
    }
}
