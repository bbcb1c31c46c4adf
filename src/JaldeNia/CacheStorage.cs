using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace JaldeNia
{

    /// <summary>
    /// Each entry is the file cache\&lt;name&gt;.bin under the application base directory. The
    /// Base64 text is stored on its first line.
    /// </summary>
    internal class CacheStorage
    {
        private static readonly string _cacheDir = AppDomain.CurrentDomain.BaseDirectory + "\\cache\\";
        private static readonly object _locker = new object();

        /// <summary>Добавляет в кэш строку на указанное имя файла. Кэш хранится в формате BASE64</summary>
        /// <param name="cache_file">Имя файла, где будет хранится строка. путь указывать не надо</param>
        /// <param name="data_str">Строка для сохранения</param>
        public static void SaveToCache(string cache_file, string data_str)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), cache_file, data_str);

            try
            {
                // Creates the folder when it is absent, and does nothing when it exists.
                Directory.CreateDirectory(_cacheDir);

                var file_name = _cacheDir + cache_file + ".bin";

                // The lock orders reads and writes within this process only.
                lock (_locker)
                {
                    // Overwrites any existing file. Base64 text is ASCII, so the ANSI code page
                    // does not alter it.
                    using var stream = new StreamWriter(file_name,false, Encoding.Default);
                    stream.WriteLine(CryptoAndCodecs.Base64Encode(data_str));
                    stream.Flush();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller cannot tell that a save failed.
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }

        }

        /// <summary>Берет из кэша строку и возвращает ее</summary>
        /// <param name="cache_file">Имя файла, где хранится строка, путь указывать не надо</param>
        /// <returns>Возвращает закэшированную строку. Если файла нет, то возвращает пустую строку</returns>
        public static string GetFromCache(string cache_file)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), cache_file);

            // Stays empty when the file is missing or any step throws.
            var ret_val = "";

            try
            {
                var file_name = _cacheDir + cache_file + ".bin";

                var i = 0;

                if (File.Exists(file_name))
                {
                    lock (_locker)
                    {
                        using (var reader = new StreamReader(file_name, Encoding.Default))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                // Only the first line is decoded; later lines are read and
                                // ignored.
                                if (i == 0)
                                {
                                    ret_val = CryptoAndCodecs.Base64Decode(line);
                                }

                                i++;
                            }
                        }
                    }
                }
                else
                {
                    Logger.Debug("File " + file_name + " doesn't exist");
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }

            return ret_val;
        }
    }


}
