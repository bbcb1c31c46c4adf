/*
 * Exposes game settings, saved accounts, news, proxy info and translations to the page's
 * JavaScript as methods of the callback object. Synchronous getters and setters turn the game name
 * into Games.GameType without regard to case and hand the work to Games. On any exception they log
 * it and return a default value, so nothing is thrown into the browser. Slower work runs on a new
 * thread for each call, which builds an answer object, serializes it to JSON and calls back into
 * the page through Form1.chromeBrowser.ExecuteScriptAsync. The JSON is passed as a single-quoted
 * string escaped by EscapeForJs. Translations come from CacheStorage first, and a refresh request
 * is always started in the background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JaldeNia
{
    /// <summary>
    /// Объект, методы которого вызываются из последующих кнопок
    /// </summary>
    public partial class CallbackObjectForJs
    {
        /// <summary>
        /// Prepares text to sit inside the single-quoted JavaScript literal of a callback('...')
        /// call. Backslashes are doubled before quotes are escaped; the other order would double
        /// the backslash just put before each quote, ending the literal early. Example: a\'b
        /// becomes a\\'b after the first Replace and a\\\'b after the second. A null input returns
        /// null, which string concatenation in the callers turns into an empty literal ''.
        /// </summary>
        private static string EscapeForJs(string value)
        {
            if (value == null) return null;
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Функции работы с игрой
        /// </summary>
        public string getCommandLineArgs(string game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            var args = "";
            try
            {
                // Enum.Parse with ignoreCase true accepts any casing of a GameType member name; an
                // unknown name throws, is logged below, and the empty string is returned.
                args = Games.CommandLineArgs((Games.GameType) Enum.Parse(typeof(Games.GameType), game, true));
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }

            return args;
        }

        public void setCommandLineArgs(string game, string value)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, value);
            try
            {
                // An unparsable game name ends in the catch, so nothing is stored.
                Games.CommandLineArg((Games.GameType) Enum.Parse(typeof(Games.GameType), game, true), value);
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }

        public string getGameLanguage(string game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            // Stays none when the game name fails to parse, so the page then receives the string
            // "none".
            var language = Games.Language.none;
            try
            {
                language =
                    Games.GameLanguage((Games.GameType) Enum.Parse(typeof(Games.GameType), game, true));
                // When no language is stored for the game, the launcher's interface language is
                // used, each Settings.Language mapping to the Games.Language of the same name and
                // any other value giving ru. Example: Lang en with nothing stored returns "en".
                // The fallback is only returned, not saved.
                if (language == Games.Language.none)
                    switch (Settings.Instance().Lang)
                    {
                        case Settings.Language.ru:
                            language = Games.Language.ru;
                            break;
                        case Settings.Language.en:
                            language = Games.Language.en;
                            break;
                        case Settings.Language.cn:
                            language = Games.Language.cn;
                            break;
                        case Settings.Language.ko:
                            language = Games.Language.ko;
                            break;
                        default:
                            language = Games.Language.ru;
                            break;
                    }
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }

            return language.ToString();
        }

        public void setGameLanguage(string game, string value)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, value);
            try
            {
                // Both names are parsed before anything is written, so a bad game or language
                // value leaves the stored setting unchanged.
                var gameType = (Games.GameType) Enum.Parse(typeof(Games.GameType), game, true);
                var lang = (Games.Language) Enum.Parse(typeof(Games.Language), value, true);
                Games.GameLanguage(gameType, lang);
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }

        public bool getIsAutoUpdate(string gameName)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameName);
            var isAutoUpdate = false;
            try
            {
                // Returns false when the name cannot be parsed, which the page cannot tell apart
                // from a stored false.
                isAutoUpdate = Games.IsAutoUpdate((Games.GameType) Enum.Parse(typeof(Games.GameType), gameName, true));
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }

            return isAutoUpdate;
        }

        public void setIsAutoUpdate(string gameName, bool value)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameName, value);
            try
            {
                Games.IsAutoUpdate((Games.GameType) Enum.Parse(typeof(Games.GameType), gameName, true), value);
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }

        public long getGameVersion(string game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            // Version 0 is returned for an unparsable game name.
            long version = 0;
            try
            {
                version = Games.Version((Games.GameType) Enum.Parse(typeof(Games.GameType), game, true));
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }

            return version;
        }

        public void setGameVersion(string game, long version)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, version);
            try
            {
                Games.Version((Games.GameType) Enum.Parse(typeof(Games.GameType), game, true), version);
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }

        public string defaultGamePath(string game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            // An empty path is returned on any failure.
            var defpath = "";
            try
            {
                defpath = Games.DefaultGamePath((Games.GameType) Enum.Parse(typeof(Games.GameType), game, true));
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }

            return defpath;
        }

        public bool addLocalGameAccount(string game, string login, string password, string description)
        {
            // Only game and login are logged; password and description are left out.
            Logger.Method(MethodBase.GetCurrentMethod(), game, login);
            var added = false;
            try
            {
                var gameType = (Games.GameType) Enum.Parse(typeof(Games.GameType), game, true);
                // No stored list is treated as an empty one, so the first account creates the
                // list.
                var localAccounts = Games.LocalAccounts(gameType) ?? new List<Games.LoginPassword>();
                // Logins are compared with exact, case-sensitive string equality. If the login
                // already exists, nothing is written, the existing entry keeps its password and
                // description, and false is returned.
                if (!localAccounts.Exists(data => data.Login == login))
                {
                    localAccounts.Add(new Games.LoginPassword
                    {
                        Login = login,
                        Password = password,
                        Description = description
                    });

                    // The whole list is written back, not just the new entry.
                    Games.LocalAccounts(gameType, localAccounts);
                    added = true;
                }
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }

            return added;
        }

        public void delLocalGameAccount(string game, string login)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, login);
            try
            {
                var gameType = (Games.GameType) Enum.Parse(typeof(Games.GameType), game, true);

                var localAccounts = Games.LocalAccounts(gameType);

                // Removes every entry with that login; if none match, the same list is written
                // back unchanged.
                localAccounts.RemoveAll(data => data.Login == login);

                // An empty list is stored as null, the same state delAllLocalGameAccounts writes,
                // so the "no accounts" state always looks the same to addLocalGameAccount and
                // getLocalGameAccounts.
                if (localAccounts.Count == 0) localAccounts = null;

                Games.LocalAccounts(gameType, localAccounts);
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }

        public void delAllLocalGameAccounts(string game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            try
            {
                var gameType = (Games.GameType) Enum.Parse(typeof(Games.GameType), game, true);
                Games.LocalAccounts(gameType, null);
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }

        public string getLocalGameAccounts(string game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            // "{}" is returned when nothing is stored or on error, while a stored list serializes
            // as a JSON array of objects with Login, Password and Description, so the page must
            // accept both shapes.
            var accountsJs = "{}";
            try
            {
                var gameType = (Games.GameType) Enum.Parse(typeof(Games.GameType), game, true);
                var localAccounts = Games.LocalAccounts(gameType);
                if (localAccounts != null)
                    accountsJs = JsonConvert.SerializeObject(localAccounts);
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }

            return accountsJs;
        }

        public void getNews(string game, string lang, string callback_function)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, lang, callback_function);
            // Each call starts its own thread; a Thread created this way is a foreground thread,
            // so the process does not exit until the request and callback finish.
            var th = new Thread(delegate()
            {
                // The answer starts as an error carrying the game name and stays so when the
                // request returns an empty string or parsing fails.
                var answer = new FrontendAPI.NewsAnswerAnswer
                {
                    status = "error",
                    game = game
                };
                var request_result = ServerRequest.MakeRequest(JObject.FromObject(new ServerRequest.GetNewsRequest
                {
                    method = "get_news",
                    game = game,
                    lang = lang,
                    hwid = UserFunctions.GetHardwareUid()
                }).ToString(Formatting.None), ServerRequest.news_server, "");
                // On an empty response the try is skipped and all_news stays null in the answer.
                if (request_result != "")
                    try
                    {
                        var newsdata = JObject.Parse(request_result);
                        answer.all_news = new List<FrontendAPI.News>();
                        // Each element of the "news" array is read through dynamic and its fields
                        // cast to string. A response without a "news" key ends in the catch with
                        // status error and an empty all_news list.
                        foreach (dynamic news in newsdata["news"])
                            answer.all_news.Add(new FrontendAPI.News
                            {
                                title = (string) news.title,
                                content_html = (string) news.content_html,
                                size = (string) news.size,
                                link = (string) news.link,
                                banner = (string) news.banner,
                                unique_id = (string) news.unique_id
                            });

                        // Success is set only after every item has been converted; a failure
                        // partway leaves the items already added but the status still error.
                        answer.status = "success";
                    }
                    catch (Exception e)
                    {
                        Logger.Exception(MethodBase.GetCurrentMethod(), e);
                    }

                var answerJs = JObject.FromObject(answer)
                    .ToString(Formatting.None);
                // The callback runs on both the success and error paths, so the page always gets
                // an answer with a status.
                Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + EscapeForJs(answerJs) + "')");
            });
            th.Start();
        }

        public void getMAccounts(string callback_function)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), callback_function);
            var th = new Thread(delegate()
            {
                // Status is preset to success; on an exception the error is only logged and no
                // callback is made, so the page receives nothing.
                var answer = new FrontendAPI.MaccountsHistoryAnswer
                {
                    status = "success",
                    maccount_history = new List<FrontendAPI.MaccountHistory>()
                };
                try
                {
                    // Each stored entry is mapped to maccount, password and count, in the order
                    // GetAll returns them.
                    foreach (var history in ListMAccounts.Instance().GetAll())
                        answer.maccount_history.Add(new FrontendAPI.MaccountHistory
                        {
                            maccount = history.Login,
                            password = history.Password,
                            count = history.UseCount
                        });

                    var answerJs = JsonConvert.SerializeObject(answer);
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + EscapeForJs(answerJs) + "')");
                }
                catch (Exception e)
                {
                    Logger.Exception(MethodBase.GetCurrentMethod(), e);
                }
            });
            th.Start();
        }

        public void removeMAccount(string ma_account, string callback_function)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), ma_account, callback_function);
            var th = new Thread(delegate()
            {
                var answer = new FrontendAPI.MaccountsHistoryAnswer
                {
                    status = "success",
                    maccount_history = new List<FrontendAPI.MaccountHistory>()
                };
                try
                {
                    // The removal happens before the list is read again, so the answer shows the
                    // list as it is after removal.
                    ListMAccounts.Instance().Remove(ma_account);
                    foreach (var history in ListMAccounts.Instance().GetAll())
                        answer.maccount_history.Add(new FrontendAPI.MaccountHistory
                        {
                            maccount = history.Login,
                            password = history.Password,
                            count = history.UseCount
                        });

                    var answerJs = JsonConvert.SerializeObject(answer);
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + EscapeForJs(answerJs) + "')");
                }
                catch (Exception e)
                {
                    Logger.Exception(MethodBase.GetCurrentMethod(), e);
                }
            });
            th.Start();
        }

        public void clearMAccounts(string callback_function)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), callback_function);
            var th = new Thread(delegate()
            {
                var emptyAnswer = new FrontendAPI.MaccountsHistoryAnswer
                {
                    status = "success",
                    maccount_history = new List<FrontendAPI.MaccountHistory>()
                };
                try
                {
                    // After Reset the preset empty list is sent without reading the store again.
                    ListMAccounts.Instance().Reset();
                    var emptyAnswerJs = JsonConvert.SerializeObject(emptyAnswer);
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + EscapeForJs(emptyAnswerJs) + "')");
                }
                catch (Exception e)
                {
                    Logger.Exception(MethodBase.GetCurrentMethod(), e);
                }
            });
            th.Start();
        }

        public void getGameAccountsHistory(string gameName, string callback_function)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameName, callback_function);
            var th = new Thread(delegate()
            {
                try
                {
                    // Parsing happens inside the thread, so a bad game name ends in the catch and
                    // no callback reaches the page.
                    var gameType = (Games.GameType) Enum.Parse(typeof(Games.GameType), gameName, true);
                    var answer = new FrontendAPI.GameAccountHistoryAnswer
                    {
                        game = gameName, status = "success",
                        game_account_history = new List<FrontendAPI.GameAccountHistory>()
                    };


                    // Accounts run most often come first; OrderByDescending is a stable sort, so
                    // equal counts keep their GetAll order.
                    var all_accounts_sorted = GameAccountHistories.Instance().GetAll(gameType)
                        .OrderByDescending(account => account.RunGameCount);

                    foreach (var account in all_accounts_sorted)
                        answer.game_account_history.Add(new FrontendAPI.GameAccountHistory
                        {
                            game_account = account.GameAccount,
                            count = account.RunGameCount
                        });


                    var answerJs = JObject.FromObject(answer)
                        .ToString(Formatting.None);
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + EscapeForJs(answerJs) + "')");
                }
                catch (Exception e)
                {
                    Logger.Exception(MethodBase.GetCurrentMethod(), e);
                }
            });
            th.Start();
        }

        public void getProxyInfo(string game, string callback_function)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, callback_function);
            var th = new Thread(delegate()
            {
                // Reuses the news request shape without setting lang; JObject.FromObject with
                // default settings still writes lang as null.
                var request_result = ServerRequest.MakeRequest(JObject.FromObject(new ServerRequest.GetNewsRequest
                {
                    method = "get_proxy_list",
                    hwid = UserFunctions.GetHardwareUid(),
                    game = game
                }).ToString(Formatting.None), ServerRequest.get_proxy_list, "proxy_info");

                // The raw server response is forwarded without parsing; whatever MakeRequest
                // returns, including an empty string, reaches the callback.
                Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + EscapeForJs(request_result) + "')");
            });
            th.Start();
        }

        public string backendGetTranslations(string languageKey)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), languageKey);
            var by_lang = "";

            try
            {
                // The cached copy is read first so a known language can be returned without
                // waiting for the network.
                by_lang = CacheStorage.GetFromCache("multilang_" + languageKey);
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }

            // A refresh is started even when the cache already has a value, so a later call can
            // see newer translations. The MakeRequest result is discarded; the method relies on
            // the key "multilang_" + languageKey passed as its third argument, which is the key
            // read from CacheStorage after Join.
            var th = new Thread(delegate()
            {
                try
                {
                    ServerRequest.MakeRequest(JObject.FromObject(new ServerRequest.GetMultilangRequest
                    {
                        method = "get_multilang",
                        hwid = UserFunctions.GetHardwareUid(),
                        lang_code = languageKey
                    }).ToString(Formatting.None), ServerRequest.get_multilang, "multilang_" + languageKey);
                }
                catch (Exception e)
                {
                    Logger.Exception(MethodBase.GetCurrentMethod(), e);
                }
            });
            th.Start();

            // Only an empty cache makes the caller block. Example: on the first call for "ko" the
            // cache read gives "", so Join waits for the request and the cache is read again. A
            // later call returns the cached text at once while another refresh runs. If the cache
            // is still empty after the request, "" is returned.
            if (by_lang.Equals(""))
            {
                th.Join();
                try
                {
                    by_lang = CacheStorage.GetFromCache("multilang_" + languageKey);
                }
                catch (Exception e)
                {
                    Logger.Exception(MethodBase.GetCurrentMethod(), e);
                }
            }

            return by_lang;
        }
    }
}
