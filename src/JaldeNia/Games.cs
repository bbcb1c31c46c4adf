/*
 * Keeps per-game launcher settings in one static dictionary and saves the whole dictionary as a
 * single JSON string under a current-user registry key. It also reads and writes each game's
 * language in ini files and launches the game executable. Each dictionary setter copies the struct
 * out, changes one field, stores it back and then calls SaveToRegistry, so every change rewrites
 * the full JSON. LoadFromRegistry does the reverse: it parses that JSON, drops or rewrites
 * transient statuses, and overwrites only keys the dictionary already has. RunGame builds the
 * command line from the install path, the credentials (which GetGameAccountPassword may fetch from
 * the server) and the proxy, quoting each piece with QuoteArgument.
 */
using CefSharp;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Serilog;

namespace JaldeNia
{
    public class Games
    {
        /// <summary>
        /// GameLanguage returns none when it can't tell the language, for example when the IsNative
        /// entry doesn't parse as a bool.
        /// </summary>
        public enum Language : byte { none=0, ru=1, en=2, cn=3, ko=4 }
        /// <summary>
        /// When true, RunGame asks the server for the password of an account that was passed with
        /// an empty password.
        /// </summary>
        public static bool CanDownloadGamePassword = false;

        /// <summary>
        /// DefaultGamePath uses the member name as the folder name, so renaming a member changes
        /// the default install folder.
        /// </summary>
        public enum GameType : byte
        {
            l2rOld = 0,
            AutoFarmBasic = 1,
            AsgardMidgard = 2,
            AutoFarmNew = 3
        };

        /// <summary>
        /// LoadFromRegistry rewrites checking to needupdate and downloading to paused, and drops
        /// entries saved as needinstall. The Status setter passes the member name to page script,
        /// so these names are also seen by the browser side.
        /// </summary>
        public enum GameStatus : byte
        {
            needinstall,
            checking,
            needupdate,
            readytoplay,
            deleting,
            paused,
            downloading
        };

        public struct LoginPassword
        {
            public string Login;
            public string Password;
            public string Description;
        }

        /// <summary>
        /// This is a struct, so reading it from the dictionary gives a copy, and the setters must
        /// write the changed copy back. Otherwise the change is lost.
        /// </summary>
        private struct GameSettings
        {
            public string GamePath;
            public string CommandLineArgs;
            public bool IsAutoUpdate;
            public GameStatus Status;
            public long Version;
            /// <summary>
            /// This field defaults to null until it is set. Because List is a reference type, the
            /// getter hands out the stored list itself, and changes made to it are only saved by a
            /// later SaveToRegistry.
            /// </summary>
            public List<LoginPassword> LocalAccounts;
        }

        /// <summary>
        /// Every entry starts default-constructed: null strings, false, status needinstall (value
        /// 0) and version 0. The key set is fixed here, because LoadFromRegistry only replaces
        /// existing keys.
        /// </summary>
        private static readonly Dictionary<GameType, GameSettings> games = new Dictionary<GameType, GameSettings> {
            {GameType.l2rOld, new GameSettings()},
            {GameType.AutoFarmBasic, new GameSettings()},
            {GameType.AsgardMidgard, new GameSettings()},
            {GameType.AutoFarmNew, new GameSettings()}
        };

        public static List<GameType> GetGames()
        {
            Logger.Method(MethodBase.GetCurrentMethod());
            // Returns a new list, so callers can't change the dictionary's keys through it.
            return new List<GameType>(games.Keys);
        }

        public static string DefaultGamePath(GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            string path = Settings.Instance().DefaultInstallPath;
            // With DefaultInstallPath "C:\Games" and AutoFarmNew, the result is
            // "C:\Games\AutoFarmNew\".
            if (!path.EndsWith(@"\")) path += @"\";
            path += game.ToString() + @"\";
            return path;
        }

        public static string GamePath(GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            string path = games[game].GamePath;
            // The result stays null when no path was ever set. Callers that concatenate then get a
            // relative path such as "system\l2.exe", because null + string gives just the string.
            if (path != null && !path.EndsWith(@"\")) path += @"\";
            return path;
        }

        public static void GamePath(GameType game, string path)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, path);
            GameSettings temp = games[game];
            temp.GamePath = path;
            games[game] = temp;
            SaveToRegistry();
        }

        public static string GameTempPath(GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            string path = games[game].GamePath;
            if (path != null && !path.EndsWith(@"\")) path += @"\";
            // With a null path the result is the relative "temp\".
            return path + "temp" + @"\";
        }

        public static string CommandLineArgs(GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            return games[game].CommandLineArgs;
        }

        public static void CommandLineArg(GameType game, string args)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, args);
            GameSettings temp = games[game];
            temp.CommandLineArgs = args;
            games[game] = temp;
            SaveToRegistry();
        }
        public static Language GameLanguage(GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            Language lang = Language.none;
            // The three non-l2rOld types keep language as a bool IsNative in option.ini, while
            // l2rOld keeps a numeric LanguageSet in localization.ini.
            if (game == GameType.AutoFarmBasic || game == GameType.AutoFarmNew || game == GameType.AsgardMidgard)
            {
                string iniPath = GamePath(game) + "system" + @"\option.ini";
                if (File.Exists(iniPath))
                {
                    IniFile iniFile = new IniFile(iniPath);

                    // Boolean.TryParse accepts "True"/"False" in any case. If parsing fails, lang
                    // stays none.
                    if (Boolean.TryParse(iniFile.Read("IsNative", "Control"), out bool isNative))
                    {
                        lang = isNative ? Language.ru : Language.en;
                    }
                }
                else
                {
                    Log.Error($"file '{iniPath}' not exists");
                }
            }
            else
            {
                string iniPath = GamePath(game) + "system" + @"\localization.ini";
                if (File.Exists(iniPath))
                {
                    IniFile iniFile = new IniFile(iniPath);

                    if (Int32.TryParse(iniFile.Read("Language", "LanguageSet"), out int languageSet))
                    {
                        // Mapping: 0 gives ko, 1 gives en, 4 gives cn, 8 gives ru, and any other
                        // integer gives ru. A value that isn't an integer leaves none.
                        switch (languageSet)
                        {
                            case 0:
                                lang = Language.ko;
                                break;
                            case 1:
                                lang = Language.en;
                                break;
                            case 4:
                                lang = Language.cn;
                                break;
                            case 8:
                                lang = Language.ru;
                                break;
                            default:
                                lang = Language.ru;
                                break;
                        }
                    }
                }
                else
                {
                    // Unlike the option.ini branch, which logs an error and returns none, a
                    // missing localization.ini means ru.
                    lang = Language.ru;
                }
            }
            return lang;
        }

        /// <summary>
        /// Writes only when the ini file already exists, so nothing is created for a game that
        /// isn't installed. none matches no case and writes nothing.
        /// </summary>
        public static void GameLanguage(GameType game, Language language)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, language);
            if (game == GameType.AutoFarmBasic || game == GameType.AutoFarmNew || game == GameType.AsgardMidgard)
            {
                string iniPath = GamePath(game) + "system" + @"\option.ini";
                if (File.Exists(iniPath))
                {
                    IniFile iniFile = new IniFile(iniPath);
                    switch (language)
                    {
                        case Language.ru:
                            // Round trip: after writing "True", the getter parses IsNative as true
                            // and returns ru; after "False" it returns en.
                            iniFile.Write("IsNative", "True", "Control");
                            break;
                        case Language.en:
                        case Language.cn:
                        case Language.ko:
                            iniFile.Write("IsNative", "False", "Control");
                            break;
                    }
                }
            }
            else
            {
                string iniPath = GamePath(game) + "system" + @"\localization.ini";
                if (File.Exists(iniPath))
                {
                    IniFile iniFile = new IniFile(iniPath);
                    switch (language)
                    {
                        case Language.ru:
                            // 8 reads back as ru through the getter's switch, and 1 reads back as
                            // en.
                            iniFile.Write("Language", "8", "LanguageSet");
                            break;
                        case Language.en:
                            iniFile.Write("Language", "1", "LanguageSet");
                            break;
                        case Language.cn:
                            iniFile.Write("Language", "1", "LanguageSet");
                            break;
                        case Language.ko:
                            iniFile.Write("Language", "1", "LanguageSet");
                            break;
                    }
                }
            }
        }

        public static bool IsAutoUpdate(GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            return games[game].IsAutoUpdate;
        }

        public static void IsAutoUpdate(GameType game, bool isAutoUpdate)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, isAutoUpdate);
            GameSettings temp = games[game];
            temp.IsAutoUpdate = isAutoUpdate;
            games[game] = temp;
            SaveToRegistry();
        }


        public static GameStatus Status(GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            return games[game].Status;
        }

        /// <summary>
        /// The status is saved to the registry before page script is notified. Only the game
        /// selected in Settings triggers the activeGameStatusChanged call.
        /// </summary>
        public static void Status(GameType game, GameStatus status)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, status);
            GameSettings temp = games[game];
            temp.Status = status;
            games[game] = temp;
            SaveToRegistry();
            if (game == Settings.Instance().SelectedGame)
            {
                Form1.chromeBrowser.ExecuteScriptAsync("activeGameStatusChanged('" + status.ToString() + "')");
            }
        }

        public static long Version(GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            return games[game].Version;
        }

        public static void Version(GameType game, long version)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, version);
            GameSettings temp = games[game];
            temp.Version = version;
            games[game] = temp;
            SaveToRegistry();
        }
        public static List<LoginPassword> LocalAccounts(GameType game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            return games[game].LocalAccounts;
        }

        public static void LocalAccounts(GameType game, List<LoginPassword> localAccounts)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, localAccounts);
            GameSettings temp = games[game];
            temp.LocalAccounts = localAccounts;
            games[game] = temp;
            SaveToRegistry();
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it. The whole dictionary is written as one
        /// unindented JSON value named games. Failures are only logged, so the in-memory change
        /// remains even if the write fails.
        /// </summary>
        public static void SaveToRegistry()
        {
            Logger.Method(MethodBase.GetCurrentMethod());
            try
            {
                RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ValhallaLauncher");
                key.SetValue("games", JObject.FromObject(games).ToString(Formatting.None));
                key.Close();
            }
            catch (Exception ex) { Logger.Exception(MethodBase.GetCurrentMethod(), ex); }
        }


        /// <summary>
        /// Called to restore the dictionary. The outer try covers opening the key; the inner one
        /// makes sure key.Close still runs when the stored JSON fails to parse or convert.
        /// </summary>
        public static void LoadFromRegistry()
        {
            try
            {
                RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ValhallaLauncher");

                try
                {
                    // Without a stored games value, the in-memory defaults are kept unchanged.
                    if (key.GetValueNames().Contains("games"))
                    {
                        JObject obj = JObject.Parse(key.GetValue("games").ToString());

                        Dictionary<GameType, GameSettings> regGames = obj.ToObject<Dictionary<GameType, GameSettings>>();

                        // ToList copies the keys first, because removing from a dictionary while
                        // enumerating its own Keys would throw.
                        regGames.Keys.ToList().ForEach(
                        (gameKey) => {
                            // Dropping needinstall entries leaves the in-memory defaults for those
                            // games in place.
                            if (regGames[gameKey].Status == GameStatus.needinstall) regGames.Remove(gameKey);
                        });

                        // ToArray takes a snapshot, because assigning into regGames during
                        // enumeration of the same dictionary would throw. A game saved mid-check
                        // must be checked again.
                        foreach (var game in regGames.Where(x => x.Value.Status == GameStatus.checking).ToArray())
                        {
                            GameSettings temp = regGames[game.Key];
                            temp.Status = GameStatus.needupdate;
                            regGames[game.Key] = temp;
                        }
        
                        // A download interrupted by closing the launcher shows as paused on the
                        // next start, e.g. a saved downloading becomes paused here.
                        foreach (var game in regGames.Where(x => x.Value.Status == GameStatus.downloading).ToArray())
                        {
                            GameSettings temp = regGames[game.Key];
                            temp.Status = GameStatus.paused;
                            regGames[game.Key] = temp;
                        }

                        foreach (KeyValuePair<GameType, GameSettings> game in regGames)
                        {
                            // Keys not present in games are ignored.
                            if (games.ContainsKey(game.Key)) games[game.Key] = game.Value;
                        }
                    }
                }
                catch (Exception ex) { Logger.Exception(MethodBase.GetCurrentMethod(), ex); }

                key.Close();
            }
            catch (Exception ex) { Logger.Exception(MethodBase.GetCurrentMethod(), ex); }
        }

        /// <summary>
        /// Returns false only in the auto_add case. If preparing or starting the process throws,
        /// the exception is logged and true is still returned. An unknown game throws
        /// ArgumentOutOfRangeException before the try, so that exception reaches the caller.
        /// </summary>
        public static bool RunGame(GameType game, string account, string password, string proxy)
        {

            Logger.Method(MethodBase.GetCurrentMethod(), game, account, "***", proxy);

            Process gameP = new Process();

            switch (game)
            {
                case GameType.l2rOld:
                    gameP.StartInfo.FileName = Games.GamePath(game) + @"system\l2.exe";
                    break;
                case GameType.AutoFarmBasic:
                case GameType.AsgardMidgard:
                case GameType.AutoFarmNew:
                    gameP.StartInfo.FileName = Games.GamePath(game) + @"system\l2.exe";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(game), "Unknow game.");
            }
      
            try
            {
                // The game is started from its install folder, so relative paths inside it resolve
                // there.
                gameP.StartInfo.WorkingDirectory = Games.GamePath(game);

                // An empty account name launches without any credential arguments.
                if (!account.Equals(""))
                {

                    if (game == GameType.AutoFarmBasic || game == GameType.AutoFarmNew || game == GameType.AsgardMidgard)
                    {
                        // Overwrites system\L2L.ini with the L2Ini.AutoFarm text on every launch
                        // and points the game at it with -ini.
                        using (StreamWriter writer = new StreamWriter(Games.GamePath(game) + @"system\L2L.ini"))
                        {
                            writer.WriteLine(L2Ini.AutoFarm);
                            writer.Flush();
                            writer.Close();

                            // Arguments starts empty, so every added piece begins with a space,
                            // which the argument parser ignores.
                            gameP.StartInfo.Arguments += " -ini=L2L.ini";

                        }

                    }


                    // With an empty password and the flag false, the else branch still passes
                    // password= with an empty value.
                    if (password.Equals("") && Games.CanDownloadGamePassword)
                    {

                        //запрос пароля с сервера
                        password = GetGameAccountPassword(game, account);
                        // Removes pairs of NUL characters that may remain in the server value.
                        password = password.Replace("\0\0", "");

                        //auto_add - запись пустой
                        if (password.Equals("auto_add"))
                        {
                            // JsonConvert.SerializeObject turns the account into a quoted, escaped
                            // JS string literal. Returning here means no process is started.
                            Form1.chromeBrowser.ExecuteScriptAsync("changeTransferedAccountPassword(" + JsonConvert.SerializeObject(account) + ")");
                            return false;
                        }

                        // If the server gives back an empty password, the game starts without any
                        // account or password arguments.
                        if (!password.Equals(""))
                        {
                            gameP.StartInfo.Arguments += " " + QuoteArgument("account=" + account) + " " + QuoteArgument("password=" + password);
                        }

                    }
                    else
                    {
                        gameP.StartInfo.Arguments += " " + QuoteArgument("account=" + account) + " " + QuoteArgument("password=" + password);
                    }

                }



                if (proxy != null)
                {
                    // Proxy is added only for l2rOld and AsgardMidgard.
                    if (game != GameType.AutoFarmBasic && game != GameType.AutoFarmNew)
                    {
                        gameP.StartInfo.Arguments += " " + QuoteArgument("proxy=" + proxy);
                    }
                }

                // Start uses the FileName, WorkingDirectory and Arguments set above.
                gameP.EnableRaisingEvents = true;
                gameP.Start();
            }
            catch (Exception ex) { Logger.Exception(MethodBase.GetCurrentMethod(), ex); }
            return true;
        }

        /// <summary>
        /// Quotes one argument so that the standard Windows command-line parser splits it back into
        /// exactly the same string. Example: a b\ becomes "a b\\", and say "hi" becomes "say
        /// \"hi\"".
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            // Non-empty text with no whitespace or quote is returned as is. An empty string
            // becomes "" so it still counts as one argument.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return arg;
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                // Backslashes are only counted here, because their escaping depends on whether a
                // quote follows.
                if (c == '\\') { backslashes++; continue; }
                if (c == '"')
                {
                    // Backslashes before a quote are doubled, plus one more to escape the quote
                    // itself: \" becomes \\\".
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    // Backslashes not followed by a quote are literal to the parser and are copied
                    // unchanged.
                    sb.Append('\\', backslashes);
                    sb.Append(c);
                }
                backslashes = 0;
            }
            // Trailing backslashes are doubled because the closing quote follows them; otherwise
            // the last one would escape that quote.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }


        /// <summary>
        /// Asks the server API for the stored password of an account. It sends the active session
        /// in cookies and the launcher keys, hardware id, account name and server id as parameters.
        /// It returns "" when the response is empty or has no password field.
        /// </summary>
        private static string GetGameAccountPassword(GameType gameType, string account)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameType, account);

            string passw = "";

            var request = new RestRequest("app/get_account_password");

            request.AddCookie("session_id", ListMAccounts.Instance().GetActiveMA().SessionId);
            request.AddCookie("id_mw", ListMAccounts.Instance().GetActiveMA().SessionId);
            request.AddParameter("launcher_key", Settings.ApiLauncherKey);
            request.AddParameter("secret_key", Settings.ApiSecretKey);
            request.AddParameter("hwid", UserFunctions.GetHardwareUid());
            request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
            request.AddParameter("account_name", account);
            request.AddParameter("sid", Form1.global_game_server);
            // RestSharp's Timeout is in milliseconds, so this is six seconds.
            request.Timeout = 6000;

            // The second argument is built from the game type and account, e.g.
            // AutoFarmNew_name_paccounts.
            string response = ServerRequest.MakeApiRequest(request, gameType.ToString() + "_" + account + "_paccounts");

            if (!response.Equals(""))
            {
                dynamic obj = Newtonsoft.Json.Linq.JObject.Parse(response);

                // A missing password property casts to null, which leaves passw empty.
                String t = (String)(obj.password);
                if (t != null)
                {
                    if(t.IndexOf('\0') > 0)
                    {
                        // Text from the first NUL onward is cut off, and then whitespace is
                        // trimmed. For example, "abc\0junk " gives "abc".
                        t = t.Substring(0, t.IndexOf('\0'));
                    }
                    passw = t.Trim();
                }
            }

            return passw;
        }

    }
}
