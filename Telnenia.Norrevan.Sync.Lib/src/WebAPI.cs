/*
 * Wraps the server's REST API for the sync client as static helpers over one shared HttpClient and
 * one active session. Most public calls build a URL from the configured API server, append the
 * active session's ID when there is one, and go through GetAsync or PostAsync. These retry via
 * TryGetAsync or TryPostAsync, unwrap the server's Content/Success envelope and turn failures into
 * WebAPIException. Replies are deserialized with one lazily built Newtonsoft settings object.
 * StartSession has to run before the data calls for them to carry a session; EndSession logs it
 * off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Telnenia.Norrevan.Api.Extensions.ConverterModule;
using Telnenia.Norrevan.Api.Extensions.ResponseModule;
using Telnenia.Norrevan.Api.Models.V1.UserModule.Entities;
using Telnenia.Norrevan.Api.Models.V1.FeatureModule.Entities;
using Telnenia.Norrevan.Api.Models.V1.PhotoModule.Entities;
using Telnenia.Norrevan.Api.Models.V1.LinkModule.Entities;
using Telnenia.Norrevan.Api.Models.V1.FileModule.Entities;
using Telnenia.Norrevan.Api.Models.V1.GeometryModule.Entities;
using Telnenia.Norrevan.Sync.Lib.Entities;

namespace Telnenia.Norrevan.Sync.Lib
{
    static class WebAPI
    {
        /// <summary>
        /// Used by the session-bound calls; TimeSpan(0, 0, 5, 0) is 0 days, 0 hours, 5 minutes and
        /// 0 seconds, so each request may run up to five minutes.
        /// </summary>
        private static readonly HttpClient client = new HttpClient()
        {
            Timeout = new TimeSpan(0, 0, 5, 0)
        };
        /// <summary>
        /// Total attempts per request: the retry loops count down from MAX_TRIES - 1 remaining
        /// retries.
        /// </summary>
        private const int MAX_TRIES = 3;

        #region Session info
        /// <summary>
        /// Set by StartSession and cleared by EndSession; while it is null, URLs are built without
        /// a session parameter.
        /// </summary>
        private static SessionInfo _activeSession;
        #endregion

        private static JsonSerializerSettings _jSettings;
        /// <summary>
        /// Built on first read and cached in _jSettings: nulls are included, DateTimes are handled
        /// as UTC, reference loops are ignored and CustomDateConverter is registered. Every
        /// deserialization in this class uses it, while request bodies are serialized with the
        /// defaults.
        /// </summary>
        private static JsonSerializerSettings jsonSettings
        {
            get
            {
                if (_jSettings != null)
                    return _jSettings;
                _jSettings = new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Include,
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                };
                _jSettings.Converters.Add(new CustomDateConverter());
                return _jSettings;
            }
        }

        /// <summary>
        /// Makes up to three attempts. With remainingTries starting at 2, a failing request runs
        /// with 2, then 1, then 0, as the post-decrement in the while test lowers it. At 0 a failed
        /// status breaks out and is returned, and an HttpRequestException is rethrown as
        /// WebAPIException. A success on any attempt returns at once.
        /// </summary>
        static async Task<HttpResponseMessage> TryGetAsync(HttpClient httpClient, string url)
        {
            HttpResponseMessage response = null;
            var remainingTries = MAX_TRIES - 1;
            do
            {
                try
                {
                    // Releases the failed response from the previous attempt before it is
                    // replaced.
                    response?.Dispose();
                    response = await httpClient.GetAsync(new Uri(url));
                    // On the last attempt a failed status is returned rather than thrown, so
                    // callers must check IsSuccessStatusCode.
                    if (response.IsSuccessStatusCode || remainingTries == 0)
                        break;
                }
                catch (HttpRequestException e)
                {
                    // Only HttpRequestException leads to a retry; any other exception, such as the
                    // TaskCanceledException HttpClient raises on timeout, leaves the loop at once.
                    if (remainingTries == 0)
                    {
                        throw new WebAPIException(e.Message, new RequestData(url, RequestDataType.GET));
                    }
                }
            } while (remainingTries-- > 0);
            return response;
        }

        /// <summary>
        /// Same three-attempt scheme as TryGetAsync. A null or empty contentString leaves content
        /// null, so the POST goes out with no body.
        /// </summary>
        static async Task<HttpResponseMessage> TryPostAsync(HttpClient httpClient, string url, string contentString)
        {
            HttpResponseMessage response = null;
            HttpContent content = null;
            var remainingTries = MAX_TRIES - 1;
            do
            {
                try
                {
                    // A new StringContent is created for each attempt instead of sending one
                    // object again.
                    if (!String.IsNullOrEmpty(contentString))
                        content = new StringContent(contentString, Encoding.UTF8, "application/json");
                    response?.Dispose();
                    response = await httpClient.PostAsync(new Uri(url), content);
                    if (response.IsSuccessStatusCode || remainingTries == 0)
                        break;
                }
                catch (HttpRequestException e)
                {
                    if (remainingTries == 0)
                    {
                        throw new WebAPIException(e.Message, new RequestData(url, RequestDataType.POST, contentString));
                    }
                }
            } while (remainingTries-- > 0);
            return response;
        }

        /// <summary>
        /// Reads the Content part of an envelope whose Success was not true as a list of GCError
        /// and returns the first Code. An empty or null list yields an empty string, and text that
        /// cannot be parsed yields the fixed fallback message.
        /// </summary>
        static string GetGCErrorMessage(string contentString)
        {

            string errorMsg = "";
            try
            {
                List<GCError> responseError = JsonConvert.DeserializeObject<List<GCError>>(contentString, jsonSettings);
                if (responseError != null && responseError.Count > 0)
                {
                    errorMsg = responseError[0].Code;
                }
            }
            catch
            {
                errorMsg = "Ocorreu um erro inesperado!";
            }
            return errorMsg;
        }

        /// <summary>
        /// Fetches a URL and returns the payload of the server's envelope. A successful status with
        /// Success true yields the Content text. Success not true, or a failed status, throws
        /// WebAPIException with a message from GetGCErrorMessage or GetResponseErrorMessage.
        /// </summary>
        static async Task<string> GetAsync(HttpClient httpClient, string url)
        {
            var response = await TryGetAsync(httpClient, url);

            string errorMsg;
            if (response.IsSuccessStatusCode)
            {
                string contentString = await response.Content.ReadAsStringAsync();
                // For the body {"Content":[1,2],"Success":true}, group 1 is [1,2] and group 2 is
                // true. Group 1 is lazy, so it stops at the first ,"Success": from which the rest
                // can reach the closing brace at the end.
                GroupCollection responseGroups = Regex.Match(contentString, "^{\"Content\":(.*?),\"Success\":(.*?)}$", RegexOptions.CultureInvariant).Groups;
                // A body that does not match the whole envelope pattern is returned unchanged, so
                // plain JSON replies pass straight through.
                if (responseGroups.Count != 3)
                    return contentString;

                string responseContent = responseGroups[1].Value;
                // Only the exact lowercase text true counts; false or any other value sends the
                // content to GetGCErrorMessage.
                bool responseSuccess = (responseGroups[2].Value == "true");
                if (responseSuccess)
                    return responseContent;
                else
                    errorMsg = GetGCErrorMessage(responseContent);
            }
            else
            {
                errorMsg = await GetResponseErrorMessage(response);
            }
            // Both failure paths end here, so a caller gets either the payload or this exception.
            throw new WebAPIException(errorMsg, new RequestData(url, RequestDataType.GET));
        }

        /// <summary>
        /// Same envelope handling as GetAsync, over TryPostAsync; the RequestData in the exception
        /// also records the request body.
        /// </summary>
        static async Task<string> PostAsync(HttpClient httpClient, string url, string contentString)
        {
            var response = await TryPostAsync(httpClient, url, contentString);

            string errorMsg;
            if (response.IsSuccessStatusCode)
            {
                string responseValue = await response.Content.ReadAsStringAsync();
                GroupCollection responseGroups = Regex.Match(responseValue, "^{\"Content\":(.*?),\"Success\":(.*?)}$", RegexOptions.CultureInvariant).Groups;
                if (responseGroups.Count != 3)
                    return responseValue;

                string responseContent = responseGroups[1].Value;
                bool responseSuccess = (responseGroups[2].Value == "true");
                if (responseSuccess)
                    return responseContent;
                else
                    errorMsg = GetGCErrorMessage(responseContent);
            }
            else
            {
                errorMsg = await GetResponseErrorMessage(response);
            }
            throw new WebAPIException(errorMsg, new RequestData(url, RequestDataType.POST, contentString));
        }

        /// <summary>
        /// Turns a failed response into a message. An empty body gives the reason phrase. Otherwise
        /// the first character picks the format: { reads a DefaultJSONError's Message, [ reads the
        /// first CustomJSONError's Mensagem (empty when the list is empty), and anything else is
        /// parsed as a bare JSON value.
        /// </summary>
        static async Task<string> GetResponseErrorMessage(HttpResponseMessage response)
        {
            // Null or successful responses have no error to describe, so they give an empty
            // string.
            if (response == null || response.IsSuccessStatusCode)
                return "";

            string responseContent = await response.Content.ReadAsStringAsync();
            if (responseContent == "")
                return response.ReasonPhrase;

            // The empty-body return above guarantees at least one character for Substring(0, 1).
            string contentFirstChar = responseContent.Substring(0, 1);

            switch (contentFirstChar)
            {
                case "{": //jsonapi
                    // The { and [ branches have no catch, so malformed JSON in them throws from
                    // the deserializer instead of falling back.
                    responseContent = JsonConvert.DeserializeObject<DefaultJSONError>(responseContent, jsonSettings).Message;
                    break;
                case "[": //custom
                    List<CustomJSONError> customErrors = JsonConvert.DeserializeObject<List<CustomJSONError>>(responseContent, jsonSettings);
                    responseContent = customErrors.Count>0? customErrors[0].Mensagem:"";
                    break;
                default: //bruto
                    try
                    {
                        // Parsing a bare JSON value removes string quotes: a quoted body "Timeout"
                        // becomes Timeout. Non-JSON text, or the literal null (whose null result
                        // makes ToString throw), falls back to the reason phrase.
                        responseContent = JsonConvert.DeserializeObject(responseContent, jsonSettings).ToString();
                    }
                    catch
                    {
                        responseContent = response.ReasonPhrase;
                    }
                    break;
            }

            return responseContent;

        }

        #region Update

        /// <summary>
        /// Uses TryGetAsync directly, so the version text is returned exactly as the body holds it,
        /// with no envelope unwrapping.
        /// </summary>
        public static async Task<string> GetLastInstallVersion()
        {
            string url = EnvironmentSettings.GetApiServerUrl() + "/api/Misc/AppVersion/sync";
            var response = await TryGetAsync(client, url);
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadAsStringAsync();
            string responseError = await GetResponseErrorMessage(response);
            throw new WebAPIException("Falha ao verificar atualização: " + responseError, new RequestData(url, RequestDataType.GET));
        }

        /// <summary>
        /// Downloads from the app server rather than the API server and hands the response stream
        /// to the caller.
        /// </summary>
        public static async Task<Stream> DownloadInstaller()
        {
            string url = EnvironmentSettings.GetAppServerUrl() + "/sync/NorrevanSyncInstall.exe";
            var response = await TryGetAsync(client, url);
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadAsStreamAsync();
            throw new WebAPIException((await GetResponseErrorMessage(response)), new RequestData(url, RequestDataType.GET));
        }
        /// <summary>
        /// Authenticates on a private HttpClient without touching _activeSession. Logoff then runs
        /// through the shared client and is not awaited, so the returned SessionInfo describes a
        /// session that is already being closed.
        /// </summary>
        public static async Task<SessionInfo> GetStandAloneSessionInfo(string login, string password)
        {
            using (var standAloneClient = new HttpClient())
            {
                var sessionInfo = await Authenticate(login, password, standAloneClient);
                Logoff(sessionInfo.SessionId);
                return sessionInfo;
            }
        }

        /// <summary>
        /// Logs off any current session first; if Authenticate then throws, _activeSession stays
        /// null.
        /// </summary>
        public static async Task<SessionInfo> StartSession(string login, string password)
        {
            EndSession();
            _activeSession = await Authenticate(login, password, client);
            return _activeSession;
        }

        /// <summary>
        /// Makes two requests. A POST of the credentials, with App set to sync, returns a session
        /// ID as a JSON string. A GET of Session/Get with that ID then returns the SessionInfo.
        /// </summary>
        private static async Task<SessionInfo> Authenticate(string login, string password, HttpClient httpClient)
        {
            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Authentication/Login";

            var parameters = new AuthenticationParams
                                 {
                                     Login = login,
                                     Password = password,
                                     App = "sync",
                                     ApiVersion = EnvironmentSettings.GetApiVersion()
                                 };
            var content = JsonConvert.SerializeObject(parameters);

            // The login reply is a quoted JSON string; deserializing it and calling ToString
            // removes the outer quotes before the ID goes into the next URL.
            var response = await PostAsync(httpClient, url, content);

            /* retirar aspas externas */
            response = JsonConvert.DeserializeObject(response, jsonSettings).ToString();

            /* verifica os privilégios */
            response = await GetAsync(httpClient, EnvironmentSettings.GetApiServerUrl() + "/api/Session/Get?session=" + response);
            SessionInfo session = JsonConvert.DeserializeObject<SessionInfo>(response, jsonSettings);
            // The role comparison is exact and case-sensitive; any other role is logged off before
            // the plain Exception, not a WebAPIException, is thrown.
            if (session.User.Role != "admin")
            {
                Logoff(session.SessionId);
                throw new Exception("Usuário não é Administrador!");
            }
            return session;
        }

        /// <summary>
        /// Does nothing without an active session; otherwise the logoff is started without waiting
        /// and the session is cleared at once.
        /// </summary>
        public static void EndSession()
        {
            if (_activeSession == null)
                return;
            Logoff(_activeSession.SessionId);
            _activeSession = null;
        }

        /// <summary>
        /// Because it is async void, callers cannot await it, and any error from the request is
        /// swallowed by the empty catch.
        /// </summary>
        private static async void Logoff(string sessionId)
        {
            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Authentication/Logoff?session=" + sessionId;
            try
            {
                await PostAsync(client, url, null);
            }
            catch { }
        }
        #endregion

        /// <summary>
        /// The session follows id with &amp;, because id already opened the query string with ?.
        /// </summary>
        public static async Task<FeatureDTO> GetFeature(int id)
        {
            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Feature/Get";
            url += "?id=" + id;
            if (_activeSession != null)
                url += "&session=" + _activeSession.SessionId;
            string response = await GetAsync(client, url);
            return JsonConvert.DeserializeObject<FeatureDTO>(response, jsonSettings);
        }

        /// <summary>
        /// With no id, the session parameter, when present, opens the query with ?.
        /// </summary>
        public static async Task<List<FeatureSTO>> GetFeatures()
        {
            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Feature/Get";
            if (_activeSession != null)
                url += "?session=" + _activeSession.SessionId;

            var response = await GetAsync(client, url);
            return JsonConvert.DeserializeObject<List<FeatureSTO>>(response, jsonSettings);
        }

        #region Data
        /// <summary>
        /// For feature 3, epochstamp 1000 and tombstones true the query is
        /// ?feature=3&amp;epochstamp=1000&amp;deleted=True, since concatenating a bool uses its
        /// ToString. The POST carries no body, and the reply is read as a list of lists of longs.
        /// </summary>
        public static async Task<List<List<long>>> GetDataChanges(int feature, long epochstamp, bool tombstones)
        {
            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Sync/GetDataChanges";
            url += "?feature=" + feature + "&epochstamp=" + epochstamp + "&deleted=" + tombstones;

            if (_activeSession != null)
                url += "&session=" + _activeSession.SessionId;

            string response = await PostAsync(client, url, null);
            return JsonConvert.DeserializeObject<List<List<long>>>(response, jsonSettings);
        }

        /// <summary>
        /// A null or empty id list returns an empty list without sending any request.
        /// </summary>
        public static async Task<List<ShortCellData>> GetData(int feature, List<long> requestedIds)
        {
            if (requestedIds == null || requestedIds.Count == 0)
                return new List<ShortCellData>();

            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Sync/GetData";
            url += "?feature=" + feature;
            if (_activeSession != null)
                url += "&session=" + _activeSession.SessionId;

            // The ids go in the body as a JSON array; ids 5 and 7 become [5,7].
            string content = JsonConvert.SerializeObject(requestedIds);
            string response = await PostAsync(client, url, content);
            return JsonConvert.DeserializeObject<List<ShortCellData>>(response, jsonSettings);
        }
        #endregion

        #region Photo Module
        /// <summary>
        /// Same query and reply shape as GetDataChanges, for photo folders.
        /// </summary>
        public static async Task<List<List<long>>> GetPhotoFolderChanges(int feature, long epochstamp, bool tombstones)
        {
            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Sync/GetPhotoFolderChanges";
            url += "?feature=" + feature + "&epochstamp=" + epochstamp + "&deleted=" + tombstones;

            if (_activeSession != null)
                url += "&session=" + _activeSession.SessionId;

            string response = await PostAsync(client, url, null);
            return JsonConvert.DeserializeObject<List<List<long>>>(response, jsonSettings);
        }

        /// <summary>
        /// Takes no feature, so the session, when present, opens the query with ?; the ids go in
        /// the body as in GetData.
        /// </summary>
        public static async Task<List<PhotoFolderDTO>> GetPhotoFolders(List<long> requestedIds)
        {
            if (requestedIds == null || requestedIds.Count == 0)
                return new List<PhotoFolderDTO>();

            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Sync/GetPhotoFolders";
            if (_activeSession != null)
                url += "?session=" + _activeSession.SessionId;

            string content = JsonConvert.SerializeObject(requestedIds);
            string response = await PostAsync(client, url, content);
            return JsonConvert.DeserializeObject<List<PhotoFolderDTO>>(response, jsonSettings);
        }
        #endregion

        #region File Module
        /// <summary>
        /// Same query and reply shape as GetDataChanges, for file folders.
        /// </summary>
        public static async Task<List<List<long>>> GetFileFolderChanges(int feature, long epochstamp, bool tombstones)
        {
            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Sync/GetFileFolderChanges";
            url += "?feature=" + feature + "&epochstamp=" + epochstamp + "&deleted=" + tombstones;

            if (_activeSession != null)
                url += "&session=" + _activeSession.SessionId;

            string response = await PostAsync(client, url, null);
            return JsonConvert.DeserializeObject<List<List<long>>>(response, jsonSettings);
        }

        /// <summary>
        /// Same id-list pattern as GetPhotoFolders, with no request for a null or empty list.
        /// </summary>
        public static async Task<List<FileFolderDTO>> GetFileFolders(List<long> requestedIds)
        {
            if (requestedIds == null || requestedIds.Count == 0)
                return new List<FileFolderDTO>();

            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Sync/GetFileFolders";

            if (_activeSession != null)
                url += "?session=" + _activeSession.SessionId;

            string content = JsonConvert.SerializeObject(requestedIds);
            string response = await PostAsync(client, url, content);
            return JsonConvert.DeserializeObject<List<FileFolderDTO>>(response, jsonSettings);
        }
        #endregion

        #region Link Module
        /// <summary>
        /// Same query and reply shape as GetDataChanges, for links.
        /// </summary>
        public static async Task<List<List<long>>> GetLinkChanges(int feature, long epochstamp, bool tombstones)
        {
            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Sync/GetLinkChanges";
            url += "?feature=" + feature + "&epochstamp=" + epochstamp + "&deleted=" + tombstones;

            if (_activeSession != null)
                url += "&session=" + _activeSession.SessionId;

            string response = await PostAsync(client, url, null);
            return JsonConvert.DeserializeObject<List<List<long>>>(response, jsonSettings);
        }

        /// <summary>
        /// Same id-list request as GetPhotoFolders, read back as LinkDTO objects.
        /// </summary>
        public static async Task<List<LinkDTO>> GetLinks(List<long> requestedIds)
        {
            if (requestedIds == null || requestedIds.Count == 0)
                return new List<LinkDTO>();

            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Sync/GetLinks";

            if (_activeSession != null)
                url += "?session=" + _activeSession.SessionId;

            string content = JsonConvert.SerializeObject(requestedIds);
            string response = await PostAsync(client, url, content);
            return JsonConvert.DeserializeObject<List<LinkDTO>>(response, jsonSettings);
        }
        #endregion

        #region File Module
        /// <summary>
        /// Same query and reply shape as GetDataChanges, for files.
        /// </summary>
        public static async Task<List<List<long>>> GetFileChanges(int feature, long epochstamp, bool tombstones)
        {
            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Sync/GetFileChanges";
            url += "?feature=" + feature + "&epochstamp=" + epochstamp + "&deleted=" + tombstones;

            if (_activeSession != null)
                url += "&session=" + _activeSession.SessionId;

            string response = await PostAsync(client, url, null);
            return JsonConvert.DeserializeObject<List<List<long>>>(response, jsonSettings);
        }

        /// <summary>
        /// Same id-list request as GetPhotoFolders, read back as FileDTO objects.
        /// </summary>
        public static async Task<List<FileDTO>> GetFiles(List<long> requestedIds)
        {
            if (requestedIds == null || requestedIds.Count == 0)
                return new List<FileDTO>();

            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Sync/GetFiles";

            if (_activeSession != null)
                url += "?session=" + _activeSession.SessionId;

            string content = JsonConvert.SerializeObject(requestedIds);
            string response = await PostAsync(client, url, content);
            return JsonConvert.DeserializeObject<List<FileDTO>>(response, jsonSettings);
        }

        /// <summary>
        /// Asks the API for the file's download location, then DownloadStream fetches the bytes.
        /// </summary>
        public static async Task<Stream> DownloadFile(long requestedId)
        {
            var url = EnvironmentSettings.GetApiServerUrl() + "/api/File/DownloadFile";
            url += "?id=" + requestedId;
            if (_activeSession != null)
                url += "&session=" + _activeSession.SessionId;
            return await DownloadStream(url);
        }
        #endregion

        #region Photo Module
        /// <summary>
        /// Same query and reply shape as GetDataChanges, for photos.
        /// </summary>
        public static async Task<List<List<long>>> GetPhotoChanges(int feature, long epochstamp, bool tombstones)
        {
            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Sync/GetPhotoChanges";
            url += "?feature=" + feature + "&epochstamp=" + epochstamp + "&deleted=" + tombstones;

            if (_activeSession != null)
                url += "&session=" + _activeSession.SessionId;

            string response = await PostAsync(client, url, null);
            return JsonConvert.DeserializeObject<List<List<long>>>(response, jsonSettings);
        }

        /// <summary>
        /// Same id-list request as GetPhotoFolders, read back as PhotoDTO objects.
        /// </summary>
        public static async Task<List<PhotoDTO>> GetPhotos(List<long> requestedIds)
        {
            if (requestedIds == null || requestedIds.Count == 0)
                return new List<PhotoDTO>();

            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Sync/GetPhotos";
            if (_activeSession != null)
                url += "?session=" + _activeSession.SessionId;

            string content = JsonConvert.SerializeObject(requestedIds);
            string response = await PostAsync(client, url, content);
            return JsonConvert.DeserializeObject<List<PhotoDTO>>(response, jsonSettings);
        }

        /// <summary>
        /// Same two-step download as DownloadFile, through the Photo endpoint.
        /// </summary>
        public static async Task<Stream> DownloadPhoto(long requestedId)
        {
            var url = EnvironmentSettings.GetApiServerUrl() + "/api/Photo/DownloadPhoto";
            url += "?id=" + requestedId;
            if (_activeSession != null)
                url += "&session=" + _activeSession.SessionId;
            return await DownloadStream(url);
        }
        #endregion

        /// <summary>
        /// Works in two steps. The API call returns, inside the envelope, a URL as a JSON string,
        /// and its quotes are removed. That URL is then fetched with a separate HttpClient and no
        /// session parameter.
        /// </summary>
        private static async Task<Stream> DownloadStream(string url)
        {
            url = await GetAsync(client, url);
            url = JsonConvert.DeserializeObject(url, jsonSettings).ToString();

            // TimeSpan(0, 1, 0, 0) is 0 days and 1 hour, twelve times the shared client's five
            // minutes.
            using (HttpClient httpClient = new HttpClient() { Timeout = new TimeSpan(0, 1, 0, 0) })
            {
                // Retried by TryGetAsync like any other GET; a failed final status becomes a
                // WebAPIException carrying the download URL.
                var response = await TryGetAsync(httpClient, url);
                if (response.IsSuccessStatusCode)
                    return await response.Content.ReadAsStreamAsync();
                else throw new WebAPIException((await GetResponseErrorMessage(response)), new RequestData(url, RequestDataType.GET));
            }
        }


    }
}
