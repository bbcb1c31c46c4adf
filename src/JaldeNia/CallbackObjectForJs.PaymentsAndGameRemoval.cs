/*
 * Exposes launcher actions to the page in the embedded Chromium browser: payments, in-game
 * currency purchases, game removal, file counting, content templates and a return to the login
 * page. The payment and purchase calls build an API request from the active account's session id,
 * the Settings keys, the hardware id and Form1.global_game_server, run it on a new thread, and
 * pass the raw response to a JavaScript function named by the page. makePayment may also write a
 * redirect page to the temp folder and open it. removeGame marks the game as deleting, then
 * deletes the server-listed files on a thread while reporting progress, prunes empty folders and
 * resets the game's status and path.
 */
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;

namespace JaldeNia
{
    public partial class CallbackObjectForJs
    {
        /// <summary>
        /// Returns at once; the request, the callback and any redirect all run on the new thread,
        /// and its result reaches the page only through callback_function.
        /// </summary>
        public void makePayment(string payment_method, string summ, string callback_function)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), payment_method, summ, callback_function);

            Thread t = new Thread(() =>
            {
                try
                {
                    string response = "";

                    RestRequest request = new RestRequest("app/checkout");

                    // The same session id is sent under both cookie names.
                    request.AddCookie("session_id", ListMAccounts.Instance().GetActiveMA().SessionId);

                    request.AddCookie("id_mw", ListMAccounts.Instance().GetActiveMA().SessionId);
                    request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                    request.AddParameter("secret_key", Settings.ApiSecretKey);
                    request.AddParameter("hwid", UserFunctions.GetHardwareUid());
                    request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());

                    request.AddParameter("sum", summ);
                    request.AddParameter("payment_method", payment_method);
                    request.AddParameter("type", 1);
                    request.AddParameter("sid", Form1.global_game_server);

                    response = ServerRequest.MakeApiRequest(request);

                    // An empty response ends the work with no callback and no redirect page.
                    if (response.Equals(""))
                        return;

                    // JsonConvert.ToString with a single-quote delimiter escapes the response into
                    // a JavaScript string literal, so {"a":1} arrives as the argument '{"a":1}'.
                    // The callback runs before parsing, so the page gets the response even if it
                    // is not JSON.
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + JsonConvert.ToString(response, '\'') + ")");

                    // A response that is not a JSON object throws here and is only logged, after
                    // the callback has already run.
                    dynamic checkout = JObject.Parse(response);

                    string response_link = (string)checkout.location;
                    dynamic response_data = checkout.post;

                    // Without a location the page receives the response but no browser window is
                    // opened.
                    if (response_link == null || response_link.Equals(""))
                        return;

                    // When a post object is present, each of its properties becomes a hidden form
                    // field, and the form submits itself after 200 ms; otherwise the GET branch
                    // simply navigates to the location.
                    if (response_data != null)
                    {
                        // POST
                        string html = "<html><head><title>Redirecting...</title></head><body>";
                        html += "<form action='" + response_link + "' id='redirect_form' method='POST'>";
                        foreach (dynamic post in response_data)
                            html += "<input type='hidden' name='" + (string)post.Name + "' value='" + HttpUtility.HtmlAttributeEncode((string)post.Value) + "'>";
                        html += "</form><script>setTimeout(function() {document.getElementById('redirect_form').submit()},200)</script>";

                        // The temp folder under the application base directory is created on
                        // demand, and each payment overwrites the same htm_redirect.html.
                        if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\temp\\")) Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\temp\\");

                        File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\temp\\htm_redirect.html", html);
                        Process.Start(AppDomain.CurrentDomain.BaseDirectory + "\\temp\\htm_redirect.html");
                    }
                    else
                    {
                        // GET
                        string html = "<html><head><title>Redirecting...</title></head><body>";
                        html += "<script>setTimeout(function() {window.location.href='" + response_link + "'},200)</script></body>";

                        if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\temp\\")) Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\temp\\");

                        File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\temp\\htm_redirect.html", html);
                        Process.Start(AppDomain.CurrentDomain.BaseDirectory + "\\temp\\htm_redirect.html");
                    }
                }
                catch (System.Exception e)
                {
                    // Failures before the callback leave the page without any reply; only the log
                    // records them.
                    Logger.Exception(MethodBase.GetCurrentMethod(), e);
                }
            });

            t.Start();
        }

        /// <summary>
        /// Works like makePayment but has no redirect step and no empty check, so callback_function
        /// receives the response as is, even when it is empty.
        /// </summary>
        public void buyInGame(string count, string account_name, string char_name, int type_id, string callback_function)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), count, account_name, char_name, type_id, callback_function);

            Thread t = new Thread(() =>
            {
                try
                {
                    string response = "";

                    RestRequest request = new RestRequest("app/buy_in_game_currency");

                    request.AddCookie("session_id", ListMAccounts.Instance().GetActiveMA().SessionId);

                    request.AddCookie("id_mw", ListMAccounts.Instance().GetActiveMA().SessionId);
                    request.AddParameter("launcher_key", Settings.ApiLauncherKey);
                    request.AddParameter("secret_key", Settings.ApiSecretKey);
                    request.AddParameter("hwid", UserFunctions.GetHardwareUid());
                    request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                    request.AddParameter("count", count);
                    request.AddParameter("account_name", account_name);
                    request.AddParameter("char_name", char_name);
                    request.AddParameter("type_id", type_id);
                    request.AddParameter("sid", Form1.global_game_server);

                    response = ServerRequest.MakeApiRequest(request);
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + JsonConvert.ToString(response, '\'') + ")");
                }
                catch (System.Exception e)
                {
                    Logger.Exception(MethodBase.GetCurrentMethod(), e);
                }
            });

            t.Start();
        }

        /// <summary>
        /// Recursively deletes files whose names contain '$' or '~' in folder and every subfolder.
        /// Each recursion level has its own catch, so an error in one subfolder is logged and the
        /// parent goes on with the next sibling.
        /// </summary>
        private void DeleteTempFiles(string folder)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), folder);

            try
            {
                DirectoryInfo directory = new DirectoryInfo(folder);
                DirectoryInfo[] directoryInfoArray = directory.GetDirectories();

                foreach (FileInfo file in directory.GetFiles())
                {
                    if (file.Name.Contains("$"))
                    {
                        // Resetting attributes to Normal clears ReadOnly, which would otherwise
                        // make Delete throw.
                        File.SetAttributes(file.FullName, FileAttributes.Normal);
                        file.Delete();
                    }
                    else if (file.Name.Contains("~"))
                    {
                        File.SetAttributes(file.FullName, FileAttributes.Normal);
                        file.Delete();
                    }
                }

                foreach (DirectoryInfo childDirectory in directoryInfoArray)
                {
                    DeleteTempFiles(childDirectory.FullName);
                }
            }
            catch (System.Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Deletes every empty directory below the given directory, deepest first.
        /// </summary>
        private static void RemoveEmptyDirs(string startLocation)
        {
            foreach (var directory in Directory.GetDirectories(startLocation))
            {
                // Recursing before the emptiness check lets a folder that held only empty folders
                // be removed in the same pass; startLocation itself is never deleted, and any IO
                // error propagates to the caller.
                RemoveEmptyDirs(directory);

                if (Directory.GetFiles(directory).Length == 0 &&
                    Directory.GetDirectories(directory).Length == 0)
                {
                    Directory.Delete(directory, false);
                }
            }
        }

        /// <summary>
        /// Both paths are resolved to absolute form, and the root gets a trailing separator so that
        /// "C:\Game" does not match "C:\Games\x". Example: folder "C:\G" and path "C:\G\..\x"
        /// resolve to "C:\G\" and "C:\x", so the result is false. An empty or null folder means the
        /// current directory, and the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An unknown gameName makes Enum.Parse throw; this is logged and no thread, status change
        /// or callback follows.
        /// </summary>
        public void removeGame(string gameName, string callback_function_percent, string callback_function_done)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameName, callback_function_percent, callback_function_done);

            Games.GameType gameType;
            try
            {
                gameType = (Games.GameType)Enum.Parse(typeof(Games.GameType), gameName, true);

                Thread t = new Thread(() =>
                {
                    dynamic deleted_files_arr = null;

                    string responseFiles = ServerRequest.MakeRequest(
                        JObject.FromObject(new ServerRequest.ListGameFilesRequest
                        {
                            game = gameType.ToString(),
                            version = "1",
                            mode = "get_files",
                            is_release = 0,
                            hwid = UserFunctions.GetHardwareUid()
                        }).ToString(Formatting.None),
                        ServerRequest.get_game_update,
                        gameType.ToString() + "_deleted_files"
                    );

                    // Capacity only preallocates; the list grows past 10000 entries if the server
                    // lists more.
                    List<FileInfo> deleting_files = new List<FileInfo>() { Capacity = 10000 };

                    try
                    {
                        // If the key is absent, no files are deleted, but empty folders are still
                        // pruned and the status is still reset. Invalid JSON jumps to the catch,
                        // which reports 'error'.
                        deleted_files_arr = JObject.Parse(responseFiles)["result_json_files_arr"];
                        if (deleted_files_arr != null)
                        {
                            string gamePath = Games.GamePath(gameType);
                            foreach (dynamic file in deleted_files_arr)
                            {
                                // The path is joined by plain concatenation with no separator
                                // added. Entries that resolve outside the game folder are skipped
                                // silently.
                                string localPath = gamePath + file.local_name;
                                if (IsInsideFolder(gamePath, localPath))
                                    deleting_files.Add(new FileInfo(localPath));
                            }

                            uint current = 0;

                            foreach (FileInfo file in deleting_files)
                            {
                                // Files already missing still count toward progress, so the
                                // percentage reaches 100 when the loop ends.
                                if (file.Exists) file.Delete();

                                current++;

                                // Count is at least one inside this loop. For example, the third
                                // of seven files gives 3*100/7 = 42.857, rounded to 42.86.
                                double percent = Math.Round((double)current * 100 / deleting_files.Count, 2);
                                // Invariant culture keeps the decimal point as '.', so the value
                                // is a valid JavaScript number in every locale.
                                Form1.chromeBrowser.ExecuteScriptAsync(callback_function_percent + "(" + percent.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
                            }
                        }

                        RemoveEmptyDirs(Games.GamePath(gameType));
                        Games.Status(gameType, Games.GameStatus.needinstall);
                        // Clearing the stored path after the status change leaves the game to be
                        // installed fresh.
                        Games.GamePath(gameType, null);

                        Form1.chromeBrowser.ExecuteScriptAsync(callback_function_done + "('done')");
                    }
                    catch (System.Exception e)
                    {
                        Logger.Exception(MethodBase.GetCurrentMethod(), e);
                        Form1.chromeBrowser.ExecuteScriptAsync(callback_function_done + "('error')");
                    }
                });

                // The deleting status is set on the calling thread before the worker starts, so it
                // is in place before any file is removed.
                Games.Status(gameType, Games.GameStatus.deleting);

                t.Start();
            }
            catch (System.Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }

        public int getCountFiles(string directory)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), directory);
            // Counts files in every subfolder. A missing directory throws here, and nothing in
            // this method catches it.
            return Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories).Length;
        }

        public string getGameContentBlock(string game)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game);
            // The game name is placed into the file name directly. A missing or empty template
            // falls back to default-content.txt, and if that file is missing too, the read throws
            // to the caller.
            string template = AppDomain.CurrentDomain.BaseDirectory + "\\content-templates\\" + game + "-content.txt";
            string contents = File.Exists(template) ? File.ReadAllText(template) : "";
            if (contents == "") contents = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\content-templates\\default-content.txt");
            return contents;
        }

        public void exit_to_login()
        {
            Logger.Method(MethodBase.GetCurrentMethod());
            Form1.chromeBrowser.Load("localfolder://testlauncher/auth.html");
        }
    }
}
