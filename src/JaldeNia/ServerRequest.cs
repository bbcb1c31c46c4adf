/*
 * Sends requests to the launcher's server with RestSharp, building a fresh RestClient for every
 * call. Both entry points end in Execute, which returns the response text on success and ""
 * otherwise. When a cache name is given, a non-empty answer is stored under it, and an empty one
 * is replaced by the last stored answer. An empty answer can come from a failure, an empty body or
 * offline mode. Offline mode is one static flag shared by every caller and skips the network
 * entirely.
 */
using System;
using System.Reflection;
using RestSharp;

namespace JaldeNia
{
    /// <summary>
    /// Requests to the launcher's server, whose address is the ServerAddress setting. A request
    /// with a cache name keeps its last good answer in CacheStorage and answers from there when
    /// the server can't be reached or offline mode is on.
    /// </summary>
    public class ServerRequest
    {
        private static readonly string server = launcher.Properties.Settings.Default.ServerAddress;
        private static bool offline_mode = false;

        public static readonly string news_server = server + "news";
        public static readonly string get_proxy_list = server + "proxy_list";
        public static readonly string get_multilang = server + "multilang";
        public static readonly string notification_server = server + "notifications";
        public static readonly string system_notification_server = server + "system_notifications";
        public static readonly string gallery_server = server + "gallery";
        public static readonly string get_game_update = server + "game_update";
        public static readonly string analytics_server = server + "analytics";

        /// <summary>
        /// The request shapes for news, notifications, system notifications and the gallery carry
        /// the same four fields: the API method, the game, the language and the machine id.
        /// </summary>
        public class GetNewsRequest
        {
            public string method;
            public string game;
            public string lang;
            public string hwid;
        }

        public class GetNotificationsRequest
        {
            public string method;
            public string game;
            public string lang;
            public string hwid;
        }

        public class GetSystemNotificationsRequest
        {
            public string method;
            public string game;
            public string lang;
            public string hwid;
        }

        public class GetGalleryRequest
        {
            public string method;
            public string game;
            public string lang;
            public string hwid;
        }

        public class GetMultilangRequest
        {
            public string method;
            public string hwid;
            public string lang_code;
        }

        public class ListGameFilesRequest
        {
            public string game;
            public string version;
            public string mode;
            public int is_release;
            public string hwid;
        }

        public static void SetOfflineMode(bool offline)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), offline);
            // The flag stays in effect for every later Execute until it is set again.
            offline_mode = offline;
        }

        /// <summary>Runs a request of the launcher's API and returns the answer's text, or "".</summary>
        public static string MakeApiRequest(RestRequest request, string cache_name = "")
        {
            Logger.Method(MethodBase.GetCurrentMethod(), request.Resource, cache_name);
            // The request's Resource is resolved against the server address.
            return Execute(new RestClient(server), request, cache_name);
        }

        /// <summary>POSTs the JSON body to the url and returns the answer's text, or "".</summary>
        public static string MakeRequest(string json, string url, string cache_name)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), json, url, cache_name);
            RestRequest request = new RestRequest(Method.POST);
            // Sends the JSON text as the raw body with content type application/json.
            request.AddParameter("application/json", json, ParameterType.RequestBody);
            return Execute(new RestClient(url), request, cache_name);
        }

        private static string Execute(RestClient client, RestRequest request, string cache_name)
        {
            string answer = "";
            if (!offline_mode)
            {
                IRestResponse response = client.Execute(request);
                // A successful status with a null body counts as empty, so when a cache name is
                // given the cached answer is used instead.
                if (response.IsSuccessful) answer = response.Content ?? "";
                else Logger.Error(client.BaseUrl + request.Resource + ": " + (response.ErrorMessage ?? response.StatusCode.ToString()));
            }

            // Without a cache name nothing is stored or read, so in offline mode this returns ""
            // at once.
            if (cache_name == "") return answer;
            // Example: with cache "news", a good answer overwrites the cached copy, and a later
            // timeout returns that copy instead of "".
            if (answer != "") CacheStorage.SaveToCache(cache_name, answer);
            else answer = CacheStorage.GetFromCache(cache_name);
            return answer;
        }
    }
}
