/*
 * Bridges the page in the embedded Chromium browser to the launcher. Most public methods either
 * read or write one field of the Settings singleton synchronously, or start a background thread
 * that builds a RestSharp request and sends it through ServerRequest.MakeApiRequest. Those threads
 * hand the response, raw or reshaped, to the JavaScript function named by callback_function via
 * Form1.chromeBrowser.ExecuteScriptAsync. Results reach the page as a single-quoted string
 * literal, so the page must parse any JSON itself. Requests share state with the rest of the
 * launcher: the active account's SessionId from ListMAccounts, Form1.global_game_server as the
 * selected server id, and the language and API keys from Settings.
 */
using CefSharp;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace JaldeNia
{
    public partial class CallbackObjectForJs
    {
        /// <summary>
        /// Finds the display name of the server whose id equals Form1.global_game_server in the
        /// server list, and returns {name, id} as compact JSON to the callback.
        /// </summary>
        public void getCurrentServer(string callback_function)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), callback_function);
            // The work runs on a new thread, so the JavaScript call returns at once and the answer
            // arrives later through the callback.
            Thread thread = new Thread(delegate ()
            {
                // Declared outside the try so that the catch block can log the raw response that
                // failed to parse.
                string response_list_servers = "";
                try
                {
                    dynamic parsed = "";
                    string result = "";

                    RestRequest request_get_list_server = new RestRequest("app/get_server_list");
                    // Both the session_id and id_mw cookies carry the same value, the active
                    // account's SessionId.
                    request_get_list_server.AddCookie("session_id", ListMAccounts.Instance().GetActiveMA().SessionId);
                    request_get_list_server.AddCookie("id_mw", ListMAccounts.Instance().GetActiveMA().SessionId);
                    request_get_list_server.AddParameter("launcher_key", Settings.ApiLauncherKey);
                    request_get_list_server.AddParameter("secret_key", Settings.ApiSecretKey);
                    request_get_list_server.AddParameter("hwid", UserFunctions.GetHardwareUid());
                    request_get_list_server.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                    response_list_servers = ServerRequest.MakeApiRequest(request_get_list_server, "list_of_servers");
                    // An empty response skips parsing, so result stays "" and the callback below
                    // is still called, with ''.
                    if (response_list_servers != "")
                    {
                        parsed = JObject.Parse(response_list_servers);

                        FrontendAPI.GetCurrentServer gcs = new FrontendAPI.GetCurrentServer();

                        // The response is walked as three nested levels of properties: groups,
                        // then subgroups, then entries whose property names are server ids. For
                        // example, with {"a":{"b":{"7":{"name":"X"}}}} and global_game_server 7,
                        // gcs.name becomes "X". If several entries match, the last one wins. A
                        // non-numeric id key makes int.Parse throw, which lands in the catch, and
                        // then no callback is made.
                        foreach (dynamic group in parsed)
                        {
                            foreach (dynamic subgroup in group.Value)
                            {
                                foreach (dynamic server in subgroup.Value)
                                {
                                    if (Form1.global_game_server == int.Parse(server.Name))
                                    {
                                        gcs.name = server.Value.name.Value;
                                    }
                                }
                            }
                        }
                        // The id is set even when no entry matched; in that case name is simply
                        // never assigned.
                        gcs.id = Form1.global_game_server.ToString();

                        result = JObject.FromObject(gcs).ToString(Newtonsoft.Json.Formatting.None);
                    }
                    // JsonConvert.ToString with a single-quote delimiter wraps the text in single
                    // quotes and escapes single quotes and control characters inside it, so the
                    // page gets exactly one string argument. For example, {"id":"7"} becomes
                    // '{"id":"7"}'.
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + JsonConvert.ToString(result, '\'') + ")");
                }
                catch (Exception e)
                {
                    Logger.Exception(MethodInfo.GetCurrentMethod(), e, response_list_servers);
                }
            });

            thread.Start();
        }

        /// <summary>
        /// Fetches in-game currency data without any session cookies and passes the raw response
        /// text to the callback. An empty response arrives as ''.
        /// </summary>
        public void getInGameCurrency(string callback_function)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), callback_function);
            Thread thread = new Thread(delegate ()
            {
                string response = "";
                string result = "";

                RestRequest request_digups = new RestRequest("app/get_in_game_currency");
                request_digups.AddParameter("launcher_key", Settings.ApiLauncherKey);
                request_digups.AddParameter("secret_key", Settings.ApiSecretKey);
                request_digups.AddParameter("hwid", UserFunctions.GetHardwareUid());
                request_digups.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                response = ServerRequest.MakeApiRequest(request_digups, "get_in_game_currency2");
                if (response != "")
                {
                    result = response;

                }
                Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + JsonConvert.ToString(result, '\'') + ")");
            });

            thread.Start();
        }
        /// <summary>
        /// Unlike the other request methods, this one calls the callback only when the response is
        /// non-empty, so the page gets no call at all on an empty response.
        /// </summary>
        public void getListServers(string callback_function)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), callback_function);
            Thread thread = new Thread(delegate ()
            {
                string response = "";
                RestRequest request = new RestRequest("app/get_server_list");
                request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                request.AddParameter("secret_key", Settings.ApiSecretKey);
                request.AddParameter("hwid", UserFunctions.GetHardwareUid());
                request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                response = ServerRequest.MakeApiRequest(request, "get_list_servers2");
                if (response != "")
                {
                    // The response is escaped into a single-quoted JavaScript string literal in
                    // the same way as in the other methods.
                    var result = JsonConvert.ToString(response, '\'');
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + result + ")");
                }
            });

            thread.Start();
        }
        /// <summary>
        /// Refreshes the game accounts of the active session for the selected server. game is
        /// prefixed to the second MakeApiRequest argument; for example, game "x" gives
        /// "xchar_accounts".
        /// </summary>
        public void getChars(string game, string game_account, string callback_function)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), game, game_account, callback_function);
            Thread thread = new Thread(delegate ()
            {
                string response = "";
                RestRequest request = new RestRequest("app/refresh_accounts");
                request.AddCookie("session_id", ListMAccounts.Instance().GetActiveMA().SessionId);
                request.AddCookie("id_mw", ListMAccounts.Instance().GetActiveMA().SessionId);
                request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                request.AddParameter("secret_key", Settings.ApiSecretKey);
                request.AddParameter("hwid", UserFunctions.GetHardwareUid());
                request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                request.AddParameter("temp", "");
                // The sid parameter is the globally selected server id, so the result depends on
                // whichever server was chosen last.
                request.AddParameter("sid", Form1.global_game_server);
                response = ServerRequest.MakeApiRequest(request, game + "char_accounts");

                // The response is forwarded even when it is empty.
                Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + JsonConvert.ToString(response, '\'') + ")");
            });

            thread.Start();
        }
        /// <summary>
        /// Answers in two ways at once: it pushes the launcher version to the callback and also
        /// returns it as the synchronous result. The version text is inserted between single quotes
        /// as-is, without JsonConvert escaping.
        /// </summary>
        public string getLauncherInfo(string callback_function)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), callback_function);

            Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + Form1.current_version_launcher.ToString() + "')");
            return Form1.current_version_launcher.ToString();
        }
        /// <summary>
        /// Creates a game account on the selected server for the active session and reports the raw
        /// server reply to the callback.
        /// </summary>
        public void createGameAccount(string game, string login, string password, string prefix, string callback_function)
        {
            // The password is replaced with *** before logging, so it never reaches the log
            // through this call.
            Logger.Method(MethodInfo.GetCurrentMethod(), game, login, "***", prefix, callback_function);
            Thread thread = new Thread(delegate ()
            {
                string response_create_ga = "";

                RestRequest request = new RestRequest("app/create_game_account");
                // Only the id_mw cookie is sent here, not session_id.
                request.AddCookie("id_mw", ListMAccounts.Instance().GetActiveMA().SessionId);
                request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                request.AddParameter("secret_key", Settings.ApiSecretKey);
                request.AddParameter("hwid", UserFunctions.GetHardwareUid());
                request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                request.AddParameter("prefix", prefix);
                request.AddParameter("login", login);
                request.AddParameter("password", password);
                request.AddParameter("sid", Form1.global_game_server);
                response_create_ga = ServerRequest.MakeApiRequest(request, "");
                // The analytics event "create_game_account_" plus game is sent whatever the
                // response was, before the callback call is made.
                send_analytic("create_game_account_" + game, "");
                Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + JsonConvert.ToString(response_create_ga, '\'') + ")");
            });

            thread.Start();
        }
        /// <summary>
        /// Uses the same endpoint as getListServers, but sends the session cookies as well. The
        /// game argument is only logged and does not change the request.
        /// </summary>
        public void getGameServers(string game, string callback_function)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), game, callback_function);
            Thread thread = new Thread(delegate ()
            {
                string response = "";
                RestRequest request = new RestRequest("app/get_server_list");
                request.AddCookie("session_id", ListMAccounts.Instance().GetActiveMA().SessionId);
                request.AddCookie("id_mw", ListMAccounts.Instance().GetActiveMA().SessionId);
                request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                request.AddParameter("secret_key", Settings.ApiSecretKey);
                request.AddParameter("hwid", UserFunctions.GetHardwareUid());
                request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());

                response = ServerRequest.MakeApiRequest(request, "game_servers_list3");
                Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + JsonConvert.ToString(response, '\'') + ")");
            });

            thread.Start();
        }

        /// <summary>
        /// Refreshes the balance of the active session for the selected server and sends the reply
        /// to the callback.
        /// </summary>
        public void getUserBalanceAmount(string callback_function)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), callback_function);
            Thread thread = new Thread(delegate ()
            {
                string response_balance = "";

                RestRequest request = new RestRequest("app/refresh_balance");
                request.AddCookie("session_id", ListMAccounts.Instance().GetActiveMA().SessionId);
                request.AddCookie("id_mw", ListMAccounts.Instance().GetActiveMA().SessionId);
                request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                request.AddParameter("secret_key", Settings.ApiSecretKey);
                request.AddParameter("hwid", UserFunctions.GetHardwareUid());
                request.AddParameter("temp", "");
                request.AddParameter("sid", Form1.global_game_server);
                request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                response_balance = ServerRequest.MakeApiRequest(request, "");

                // An empty response is replaced with {"status": "offline"}, so the page always
                // receives JSON it can parse.
                if (response_balance == "")
                {
                    response_balance = "{\"status\": \"offline\"}";
                }

                Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + JsonConvert.ToString(response_balance, '\'') + ")");
            });

            thread.Start();
        }
        /// <summary>
        /// The getters and setters below read and write Settings.Instance() fields directly, on the
        /// calling thread, with no request sent.
        /// </summary>
        public bool getAutoLoginSetting()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            return Settings.Instance().AutoLogin;
        }
        public void setAutoLoginSetting(bool value)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), value);
            Settings.Instance().AutoLogin = value;
        }
        public string getLanguage()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            return Settings.Instance().Lang.ToString();
        }
        public void setLanguage(string value)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), value);
            // Enum parsing ignores case, so "en" and "EN" map to the same value. An unknown name
            // leaves the stored language unchanged without any error reaching the page.
            if (Settings.Language.TryParse(value, true, out Settings.Language lang))
            {
                Settings.Instance().Lang = lang;
            }
        }
        public bool getStartWithWindows()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            return Settings.Instance().StartWithWindows;
        }
        public void setStartWithWindows(bool value)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), value);
            Settings.Instance().StartWithWindows = value;
        }
        public bool getStartWithWindowsTray()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            return Settings.Instance().StartWithWindowsTray;
        }
        public void setStartWithWindowsTray(bool value)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), value);
            Settings.Instance().StartWithWindowsTray = value;
        }
        public bool getMinimizeAtClose()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            return Settings.Instance().MinimizeAtClose;
        }
        public void setMinimizeAtClose(bool value)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), value);
            Settings.Instance().MinimizeAtClose = value;
        }
        public string getGameStartAction()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            return Settings.Instance().GameStartAction.ToString();
        }
        public void setGameStartAction(string value)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), value);
            // Case-insensitive parse, as with the language; an unrecognized value leaves
            // GameStartAction as it was.
            if (Settings.AppState.TryParse(value, true, out Settings.AppState gsa))
            {
                Settings.Instance().GameStartAction = gsa;
            }
        }
        public string getDefaultInstallPath()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            return Settings.Instance().DefaultInstallPath;
        }
        public void setDefaultInstallPath(string value)
        {
            // Unlike the other setters, the new path value is not passed to the logger.
            Logger.Method(MethodInfo.GetCurrentMethod());
            Settings.Instance().DefaultInstallPath = value;
        }
        public int getMaxDownloadThreads()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            return Settings.Instance().MaxDownloadThreads;
        }
        public void setMaxDownloadThreads(int value)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), value);
            // The int from the page is narrowed to short, so values outside its range wrap around;
            // for example, 70000 becomes 4464.
            Settings.Instance().MaxDownloadThreads = (short)value;
        }
        public bool getAutoUpdate()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            return Settings.Instance().AutoUpdate;
        }
        public void setAutoUpdate(bool value)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), value);
            Settings.Instance().AutoUpdate = value;
        }
        public int getClientAutoUpdaterInterval()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            return Settings.Instance().ClientAutoUpdaterInterval;
        }
        public void setClientAutoUpdaterInterval(int value)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), value);
            // The same narrowing to short applies here as for MaxDownloadThreads.
            Settings.Instance().ClientAutoUpdaterInterval = (short)value;
        }
        public bool getIsEnabledLogs()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            return Settings.Instance().IsEnabledLogs;
        }
        public void setIsEnabledLogs(bool value)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), value);
            Settings.Instance().IsEnabledLogs = value;
        }
        /// <summary>
        /// Reports whether game auto-login is possible at all, independent of the user's stored
        /// preference.
        /// </summary>
        public bool getIsCanGameAutoLogin()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            return Games.CanDownloadGamePassword;
        }
        public bool getIsGameAutoLogin()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            // The effective value is false whenever passwords cannot be downloaded, even if the
            // stored preference is true.
            return Games.CanDownloadGamePassword && Settings.Instance().IsGameAutoLogin;
        }
        public void setIsGameAutoLogin(bool value)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), value);
            Settings.Instance().IsGameAutoLogin = value;
        }
        public bool getIsShowLocalGameAccountsScreen()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            return Settings.Instance().IsShowLocalGameAccountsScreen;
        }
        public void setIsShowLocalGameAccountsScreen(bool value)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), value);
            Settings.Instance().IsShowLocalGameAccountsScreen = value;
        }
        public string getSelectedGame()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            return Settings.Instance().SelectedGame.ToString();
        }
        public void setSelectedGame(string game)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), game);
            // Only a recognized game name changes the selection. After a change, the page is told
            // the new game's status through activeGameStatusChanged.
            if (Games.GameType.TryParse(game, true, out Games.GameType gameType))
            {
                Settings.Instance().SelectedGame = gameType;
                Form1.chromeBrowser.ExecuteScriptAsync("activeGameStatusChanged('" + Games.Status(gameType).ToString() + "')");
            }
        }
        public string getUserAccountActivation()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            return Settings.Instance().UserAccountActivation;
        }
        public void setUserAccountActivation(string value)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), value);
            Settings.Instance().UserAccountActivation = value;
        }
        public string getSelectedProxy()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            // An empty stored value is returned as "{}" so the page can still parse a JSON object.
            // A null value does not match String.Empty and is returned as-is.
            if (Settings.Instance().SelectedProxy == String.Empty)
            {
                return "{}";
            }
            return Settings.Instance().SelectedProxy;
        }
        public void setSelectedProxy(string value)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), value);
            Settings.Instance().SelectedProxy = value;

        }
        public string getNotificationUniqueIds()
        {
            Logger.Method(MethodInfo.GetCurrentMethod());
            // Same rule as for the proxy: an empty string becomes "{}".
            if (Settings.Instance().NotificationUniqueIds == String.Empty)
            {
                return "{}";
            }
            return Settings.Instance().NotificationUniqueIds;
        }
        public void setNotificationUniqueIds(string value)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), value);
            Settings.Instance().NotificationUniqueIds = value;
        }
        /// <summary>
        /// Enum.Parse throws on an unknown game name. The exception is caught and logged, and the
        /// page then gets "".
        /// </summary>
        public string getGamePath(string game)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), game);
            string result = "";
            try
            {
                // The one-argument GamePath overload reads the path for the parsed game type.
                result = Games.GamePath((Games.GameType)Enum.Parse(typeof(Games.GameType), game, true));
            }
            catch (Exception e)
            {
                Logger.Exception(MethodInfo.GetCurrentMethod(), e);
            }

            return result;
        }
        /// <summary>
        /// Stores a path for the game through the two-argument GamePath overload. An unknown game
        /// name is logged and otherwise ignored.
        /// </summary>
        public void setGamePath(string game, string path)
        {
            Logger.Method(MethodInfo.GetCurrentMethod(), game, path);
            try
            {
                Games.GamePath((Games.GameType)Enum.Parse(typeof(Games.GameType), game, true), path);
            }
            catch (Exception e)
            {
                Logger.Exception(MethodInfo.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Posts an analytics event, with this machine's hwid, to the server.
        /// </summary>
        private void send_analytic(string event_name, string value)
        {
            // The payload is a compact JSON object whose method field is "analytics", sent to
            // ServerRequest.analytics_server.
            Logger.Method(MethodInfo.GetCurrentMethod(), event_name, value);
            ServerRequest.MakeRequest(JObject.FromObject(new
            {
                method = "analytics",
                @event = event_name,
                value = value,
                hwid = UserFunctions.GetHardwareUid()
            }).ToString(Newtonsoft.Json.Formatting.None), ServerRequest.analytics_server, "");
        }
    }
}
