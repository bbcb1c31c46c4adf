using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using static JaldeNia.Games;

namespace JaldeNia
{
    public partial class CallbackObjectForJs
    {
        private static bool IsInsideGameFolder(string game_folder, string path)
        {
            string basePath = Path.GetFullPath(game_folder + @"\").TrimEnd('\\', '/') + @"\";
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        private List<game_file_data_from_server> get_files_to_update(GameType gameType, launcher.GameCheckMode gameCheckMode)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameType, gameCheckMode);
            
            List<game_file_data_from_server> files_to_update = new List<game_file_data_from_server>();
            int checked_count = 0;
            string game_folder = Games.GamePath(gameType);

            string request_body = JObject.FromObject(new ServerRequest.ListGameFilesRequest
            {
                game = gameType.ToString(),
                mode = "get_files",
                hwid = UserFunctions.GetHardwareUid(),
                is_release = 0
            }).ToString(Formatting.None);
            string response = ServerRequest.MakeRequest(request_body, ServerRequest.get_game_update, gameType.ToString() + "_list_of_files");
            if ((response == ""))
            {
                Logger.Debug("Ошибка при получении списка файлов");
                return files_to_update;
            }
            try
            {
                JObject jObject = JObject.Parse(response);
                bool need_update = false;
                dynamic result_json_files_arr = jObject["result_json_files_arr"];
                if ((((object)result_json_files_arr) == null))
                {
                    Logger.Debug("На сервере нет файлов");
                    return files_to_update;
                }
                int files_count = 0;
                foreach (dynamic file_data in result_json_files_arr)
                {
                    files_count += 1;
                }
                dynamic files_for_delete = jObject["files_for_delete"];
                int files_for_delete_count = 0;
                foreach (dynamic file_data in files_for_delete)
                {
                    files_for_delete_count += 1;
                }
                Logger.Debug("Игра, " + gameType.ToString() + ", число файлов на удаление " + files_for_delete_count.ToString());
                foreach (dynamic file_path in files_for_delete)
                {
                    try
                    {
                        string delete_path = (string)(game_folder + @"\" + file_path.local_name);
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
                DateTime dateTime = DateTime.Now;
                foreach (dynamic file_data in result_json_files_arr)
                {
                    checked_count += 1;
                    need_update = false;
                    try
                    {
                        if (File.Exists(game_folder + @"\" + file_data.local_name))
                        {
                            long length = new FileInfo(game_folder + @"\" + file_data.local_name).Length;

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
                                    if (!(local_md5.Equals((string)file_data.md5_hash)))
                                    {
                                        need_update = true;
                                        Logger.Debug("full Не совпадает хэш " + game_folder + @"\" + file_data.local_name);
                                    }
                                    else
                                    {
                                        try
                                        {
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
                                if (file_data.is_except == "1")
                                {
                                    need_update = false;
                                }
                                if (length != Convert.ToInt64((string)file_data.size))
                                {
                                    need_update = true;
                                    Logger.Debug("fast Не совпадает размер " + game_folder + @"\" + file_data.local_name);
                                }
                                else
                                {
                                    string local_time = ((DateTimeOffset)(DateTime)File.GetLastWriteTime(game_folder + @"\" + file_data.local_name)).ToUnixTimeSeconds().ToString();
                                    string file_time_last_writed = file_data.file_time_last_writed;
                                    if (!(local_time.Equals(file_time_last_writed) == true) && Math.Abs(int.Parse(file_time_last_writed) - int.Parse(local_time)) > 3)
                                    {
                                        if (file_data.is_important == 1)
                                        {
                                            string md5Local = CryptoAndCodecs.ComputeMD5Checksum(game_folder + @"\" + file_data.local_name);
                                            if (!(md5Local.Equals((string)file_data.md5_hash)))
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
                                if (length != Convert.ToInt64((string)file_data.size))
                                {
                                    need_update = true;
                                    Logger.Debug("Не совпадает размер " + game_folder + @"\" + file_data.local_name);
                                }
                                else
                                {
                                    string local_time = ((DateTimeOffset)(DateTime)File.GetLastWriteTime(game_folder + @"\" + file_data.local_name)).ToUnixTimeSeconds().ToString();
                                    string file_time_last_writed = file_data.file_time_last_writed;
                                    if (!(local_time.Equals(file_time_last_writed) == true) && Math.Abs(int.Parse(file_time_last_writed) - int.Parse(local_time)) > 3)
                                    {
                                        if (file_data.is_important == 1)
                                        {
                                            if (file_data.size < 1048576)
                                            {
                                                string md5Local = CryptoAndCodecs.ComputeMD5Checksum(game_folder + @"\" + file_data.local_name);
                                                if (!(md5Local.Equals((string)file_data.md5_hash)))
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
                            need_update = true;
                            Logger.Debug(gameCheckMode.ToString() + " Файл не найден в папке " + game_folder + @"\" + file_data.local_name);
                        }
                        if (need_update)
                        {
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
            return files_to_update;
        }
    }
}
