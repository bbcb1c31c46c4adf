/*
 * Decides which files of a game differ from the server's list and then downloads them for the page
 * in the embedded browser. get_files_to_update requests the file list, deletes the files the
 * server marks for removal, and checks each listed file by size, timestamp or MD5 according to the
 * check mode. updateGame runs that check and the downloads on a worker thread, keeps the per-game
 * progress counters and reports progress and the result through named JavaScript callbacks.
 * runGame starts a game and records runs made with an account.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using static JaldeNia.Games;

namespace JaldeNia
{
    public partial class CallbackObjectForJs
    {
        /// <summary>
        /// Returns true only when path resolves to a location below game_folder; a path equal to
        /// the folder itself does not count.
        /// </summary>
        private static bool IsInsideGameFolder(string game_folder, string path)
        {
            // The folder is normalised to end in exactly one separator, so the prefix check stops
            // at a folder boundary: for C:\G\A the base is C:\G\A\, which C:\G\AB\x does not
            // match.
            string basePath = Path.GetFullPath(game_folder + @"\").TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments first, so C:\G\A\..\B\x becomes C:\G\B\x and
            // fails the check.
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Builds the list of files to download for gameType by comparing the server's list with
        /// the disk; it returns an empty or partial list rather than throwing when anything fails.
        /// </summary>
        private List<game_file_data_from_server> get_files_to_update(GameType gameType, launcher.GameCheckMode gameCheckMode)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameType, gameCheckMode);
            
            List<game_file_data_from_server> files_to_update = new List<game_file_data_from_server>();
            // Counts the files examined so far, and is the numerator of the progress sent to the
            // page.
            int checked_count = 0;
            string game_folder = Games.GamePath(gameType);

            string request_body = JObject.FromObject(new ServerRequest.ListGameFilesRequest
            {
                game = gameType.ToString(),
                mode = "get_files",
                hwid = UserFunctions.GetHardwareUid(),
                is_release = 0
            }).ToString(Formatting.None);
            // An empty response means the list could not be fetched; the empty result then makes
            // updateGame download nothing.
            string response = ServerRequest.MakeRequest(request_body, ServerRequest.get_game_update, gameType.ToString() + "_list_of_files");
            if (response == "")
            {
                Logger.Debug("Ошибка при получении списка файлов");
                return files_to_update;
            }
            try
            {
                JObject jObject = JObject.Parse(response);
                bool need_update = false;
                // The indexer returns null for a missing key, and the cast to object makes the
                // test a plain reference check rather than a dynamic comparison.
                dynamic result_json_files_arr = jObject["result_json_files_arr"];
                if ((object)result_json_files_arr == null)
                {
                    Logger.Debug("На сервере нет файлов");
                    return files_to_update;
                }
                // The array is counted in a separate pass because this total is the denominator of
                // the progress percentage.
                int files_count = 0;
                foreach (dynamic file_data in result_json_files_arr)
                {
                    files_count += 1;
                }
                // A missing removal list becomes an empty array, so the two loops below need no
                // null checks.
                dynamic files_for_delete = jObject["files_for_delete"] ?? new JArray();
                int files_for_delete_count = 0;
                foreach (dynamic file_data in files_for_delete)
                {
                    files_for_delete_count += 1;
                }
                Logger.Debug("Игра, " + gameType.ToString() + ", число файлов на удаление " + files_for_delete_count.ToString());
                // Removals happen before the check, and each removal is confined to the game
                // folder; a failed deletion is logged and the next entry still runs.
                foreach (dynamic file_path in files_for_delete)
                {
                    try
                    {
                        string delete_path = game_folder + @"\" + file_path.local_name;
                        if (IsInsideGameFolder(game_folder, delete_path) && File.Exists(delete_path))
                        {
                            Logger.Debug("Игра, " + gameType.ToString() + ", обнаружен файл для удаления " + file_path.local_name + ", удаляем");
                            File.Delete(delete_path);
                        }
                    }
                    catch (Exception exp)
                    {
                        Logger.Exception(MethodBase.GetCurrentMethod(), exp);
                    }
                }
                // Marks when progress was last sent, so the page is updated at most about every
                // 100 ms.
                DateTime dateTime = DateTime.Now;
                foreach (dynamic file_data in result_json_files_arr)
                {
                    checked_count += 1;
                    // Reset for each entry so that a decision made for one file never carries over
                    // to the next.
                    need_update = false;
                    // Any exception for one entry is logged at the end of this block and that file
                    // is left off the list, e.g. a timestamp that int.Parse rejects.
                    try
                    {
                        if (File.Exists(game_folder + @"\" + file_data.local_name))
                        {
                            long length = new FileInfo(game_folder + @"\" + file_data.local_name).Length;

                            // Full mode always compares the size and, when the sizes match, the
                            // MD5 of every file, so it ignores is_except and is_important.
                            if (gameCheckMode == launcher.GameCheckMode.Full)
                            {
                                if (length != Convert.ToInt64((string)file_data.size))
                                {
                                    need_update = true;
                                    Logger.Debug("full Не совпадает размер" + game_folder + @"\" + file_data.local_name + ", file_size_from_disk=" + length + ", file_size_from_server=" + (string)file_data.size);
                                }
                                else
                                {
                                    string local_md5 = CryptoAndCodecs.ComputeMD5Checksum(game_folder + @"\" + file_data.local_name);
                                    if (!local_md5.Equals((string)file_data.md5_hash))
                                    {
                                        need_update = true;
                                        Logger.Debug("full Не совпадает хэш " + game_folder + @"\" + file_data.local_name);
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // After a hash match the local timestamp is set to the
                                            // server's, so a later Fast or VeryFast check sees
                                            // equal times and skips hashing the file.
                                            File.SetLastWriteTime(game_folder + @"\" + file_data.local_name.ToString(), UserFunctions.UnixTimeStampToDateTime(double.Parse(file_data.file_time_last_writed.ToString())));
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                                        }
                                    }
                                }
                            }
                            else if (gameCheckMode == launcher.GameCheckMode.Fast)
                            {
                                // Files flagged as excepted are never updated in this mode, even
                                // when their size differs.
                                if (file_data.is_except == "1")
                                {
                                    need_update = false;
                                }
                                else if (length != Convert.ToInt64((string)file_data.size))
                                {
                                    need_update = true;
                                    Logger.Debug("fast Не совпадает размер " + game_folder + @"\" + file_data.local_name);
                                }
                                else
                                {
                                    // The local write time is turned into Unix seconds so it can
                                    // be compared with the server's value as a string first.
                                    string local_time = ((DateTimeOffset)File.GetLastWriteTime(game_folder + @"\" + file_data.local_name)).ToUnixTimeSeconds().ToString();
                                    string file_time_last_writed = file_data.file_time_last_writed;
                                    // Times within 3 seconds are treated as equal: server 1000 and
                                    // local 1002 differ by 2, so no hash is taken.
                                    if (!local_time.Equals(file_time_last_writed) && Math.Abs(int.Parse(file_time_last_writed) - int.Parse(local_time)) > 3)
                                    {
                                        // Only important files are hashed after a time mismatch;
                                        // an unimportant file of the right size is kept even
                                        // though its time differs.
                                        if (file_data.is_important == 1)
                                        {
                                            string md5Local = CryptoAndCodecs.ComputeMD5Checksum(game_folder + @"\" + file_data.local_name);
                                            if (!md5Local.Equals((string)file_data.md5_hash))
                                            {
                                                need_update = true;
                                                Logger.Debug("fast Не совпадает хэш " + game_folder + @"\" + file_data.local_name);
                                            }
                                        }
                                    }
                                }
                            }
                            else if (gameCheckMode == launcher.GameCheckMode.VeryFast)
                            {
                                if (file_data.is_except == "1")
                                {
                                    need_update = false;
                                }
                                else if (length != Convert.ToInt64((string)file_data.size))
                                {
                                    need_update = true;
                                    Logger.Debug("Не совпадает размер " + game_folder + @"\" + file_data.local_name);
                                }
                                else
                                {
                                    string local_time = ((DateTimeOffset)File.GetLastWriteTime(game_folder + @"\" + file_data.local_name)).ToUnixTimeSeconds().ToString();
                                    string file_time_last_writed = file_data.file_time_last_writed;
                                    if (!local_time.Equals(file_time_last_writed) && Math.Abs(int.Parse(file_time_last_writed) - int.Parse(local_time)) > 3)
                                    {
                                        if (file_data.is_important == 1)
                                        {
                                            if (file_data.size < 1048576)
                                            {
                                                string md5Local = CryptoAndCodecs.ComputeMD5Checksum(game_folder + @"\" + file_data.local_name);
                                                if (!md5Local.Equals((string)file_data.md5_hash))
                                                {
                                                    need_update = true;
                                                    Logger.Debug("Не совпадает хэш " + game_folder + @"\" + file_data.local_name);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A file that is missing on disk is always queued, whatever the mode.
                            need_update = true;
                            Logger.Debug(gameCheckMode.ToString() + " Файл не найден в папке " + game_folder + @"\" + file_data.local_name);
                        }
                        if (need_update)
                        {
                            // The server's fields are copied into the record; updateGame uses
                            // ServerName, LocalName, Size and FileTimeLastWrited from it.
                            var game_file_data_from_server = new game_file_data_from_server
                            {
                                Type = file_data.local_name,
                                ServerName = file_data.server_name,
                                LocalName = file_data.local_name,
                                Crc = file_data.crc,
                                CrcZip = file_data.crc_zip,
                                IsForce = file_data.is_force,
                                Size = file_data.size,
                                ZipSize = file_data.zip_size,
                                AlreadyDownloaded = file_data.already_downloaded,
                                PrevDownloaded = file_data.prev_downloaded,
                                FileTimeLastWrited = file_data.file_time_last_writed,
                                IsImportant = file_data.is_important
                            };
                            files_to_update.Add(game_file_data_from_server);
                        }
                        // Progress is pushed at most every 100 ms of checking, computed from
                        // checked_count against files_count.
                        if ((DateTime.Now - dateTime).TotalMilliseconds > 100.0)
                        {
                            Form1.chromeBrowser.ExecuteScriptAsync("checkPercentChanged('" + gameType.ToString() + "', '" + UserFunctions.CalculatePercent(checked_count, files_count).ToString() + "')");
                            dateTime = DateTime.Now;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            // On an outer failure the files queued before it are still returned.
            return files_to_update;
        }

        /// <summary>
        /// Checks the game's files against the server's list in the given mode, then downloads
        /// each file that must be updated. The progress goes to callback_function_percent after
        /// each file, and 'done' or 'error' to callback_function_done.
        /// </summary>
        public void updateGame(string gameName, string check_mode, string callback_function_percent, string callback_function_done)
        {
            // Logs the call's arguments on entry.
            Logger.Method(MethodBase.GetCurrentMethod(), gameName, check_mode, callback_function_percent, callback_function_done);

            try
            {
                // Both names are parsed ignoring case; a name that fails to parse is logged by the
                // outer catch, and neither callback is called.
                GameType gameType = (GameType)Enum.Parse(typeof(GameType), gameName, true);
                launcher.GameCheckMode gameCheckMode = (launcher.GameCheckMode)Enum.Parse(typeof(launcher.GameCheckMode), check_mode, true);

                // The check and the download run on their own thread, so this call returns to the
                // page at once and results arrive only through the callbacks.
                Thread t = new Thread(() =>
                {
                    try
                    {
                        // The screensaver stays blocked for the whole update and is released in
                        // finally, whether the update succeeds or fails.
                        launcher.ScreenSaverDisabler.PreventScreensaver(true);
                        Games.Status(gameType, GameStatus.checking);
                        List<game_file_data_from_server> files = get_files_to_update(gameType, gameCheckMode);
                        Games.Status(gameType, GameStatus.downloading);

                        // Per-game counters are reset before the loop; total_size is the sum of
                        // the queued files' sizes, and both counters move once per downloaded
                        // file.
                        processed_size[gameType] = 0;
                        total_size[gameType] = files.Sum(file => file.Size);
                        files_left[gameType] = files.Count;
                        // The baseline used for the speed calculation is reset, so a new run does
                        // not inherit a previous run's numbers.
                        lastProcessedSizeForSpeedCalc = 0;
                        lastSpeedCalculateTime = DateTime.Now;

                        foreach (game_file_data_from_server file in files)
                        {
                            // Each file is downloaded to the temp tree first, so a failed download
                            // does not replace the existing game file.
                            string temp_path = Games.GameTempPath(gameType) + file.LocalName;
                            string local_path = Games.GamePath(gameType) + file.LocalName;
                            Directory.CreateDirectory(Path.GetDirectoryName(temp_path));
                            using (WebClient client = new WebClient())
                            {
                                client.DownloadFile(file.ServerName, temp_path);
                            }
                            Directory.CreateDirectory(Path.GetDirectoryName(local_path));
                            // The old file is removed first because File.Move with two arguments
                            // fails when the destination exists; File.Delete does nothing when the
                            // file is missing.
                            File.Delete(local_path);
                            File.Move(temp_path, local_path);
                            // The server's timestamp is stamped on the new file, so the next Fast
                            // or VeryFast check treats it as unchanged.
                            File.SetLastWriteTime(local_path, UserFunctions.UnixTimeStampToDateTime(double.Parse(file.FileTimeLastWrited)));

                            processed_size[gameType] += file.Size;
                            files_left[gameType]--;
                            // The callback name is placed straight into the script and called with
                            // the current load percentage of the game.
                            Form1.chromeBrowser.ExecuteScriptAsync(callback_function_percent + "('" + getGameLoadPercent(gameType) + "')");
                        }

                        // Reached only when every file was written; an empty list also ends here
                        // and reports 'done'.
                        Games.Status(gameType, GameStatus.readytoplay);
                        Form1.chromeBrowser.ExecuteScriptAsync(callback_function_done + "('done')");
                    }
                    catch (Exception e)
                    {
                        Logger.Exception(MethodBase.GetCurrentMethod(), e);
                        // Any failed download or move stops the loop, so the files after it stay
                        // unprocessed and the game is marked as needing an update.
                        Games.Status(gameType, GameStatus.needupdate);
                        Form1.chromeBrowser.ExecuteScriptAsync(callback_function_done + "('error')");
                    }
                    finally
                    {
                        launcher.ScreenSaverDisabler.PreventScreensaver(false);
                    }
                });

                t.Start();
            }
            catch (Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }

        /// <summary>
        /// Starts the game's client with the account; a run with an account is counted in the
        /// game account history. False when the account's password must be set first.
        /// </summary>
        public bool runGame(string gameName, string account, string password, string proxy)
        {
            // The password is logged as a mask and never in plain text.
            Logger.Method(MethodBase.GetCurrentMethod(), gameName, account, "***", proxy);

            // An unknown game name throws out of this method, since it has no catch.
            GameType gameType = (GameType)Enum.Parse(typeof(GameType), gameName, true);
            bool started = Games.RunGame(gameType, account, password, proxy);
            // A run without an account (empty string) is not recorded in the history.
            if (started && account != "")
            {
                GameAccountHistories.Instance().RunGame(gameType, account);
            }
            return started;
        }
    }
}
