/*
 * Builds a compact JSON progress report for one game's download from per-game byte and file
 * counters, adding a transfer speed and an estimated time left. Speed and time left are recomputed
 * only after an interval passes, using timing fields shared by every game type. Any failure, such
 * as a game with no counters, yields an empty string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace JaldeNia
{
    public partial class CallbackObjectForJs
    {
        // Download progress of each game, kept while its files are fetched.
        private readonly Dictionary<Games.GameType, long> processed_size = new Dictionary<Games.GameType, long>();
        private readonly Dictionary<Games.GameType, long> total_size = new Dictionary<Games.GameType, long>();
        private readonly Dictionary<Games.GameType, int> files_left = new Dictionary<Games.GameType, int>();
        /// <summary>
        /// These speed fields are not keyed by game, so every game type shares one sample clock and
        /// byte baseline.
        /// </summary>
        private DateTime lastSpeedCalculateTime = DateTime.Now;
        private TimeSpan updateDuration = new TimeSpan(0, 0, 5);
        private long lastProcessedSizeForSpeedCalc = 0;
        /// <summary>
        /// A single report object is reused, so speed and time left carry over between calls until
        /// recalculated.
        /// </summary>
        private readonly FrontendAPI.GameLoadPercent load_percent = new FrontendAPI.GameLoadPercent();

        private string getGameLoadPercent(Games.GameType gameType)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), gameType);
            string percent = "";

            try
            {
                if (processed_size[gameType] > total_size[gameType])
                {
                    processed_size[gameType] = total_size[gameType];
                }


                double real_percent;
                try
                {
                    // For example, 512 of 2048 bytes gives 25.0; if this throws, 0.1 is reported
                    // instead.
                    real_percent = Math.Round(((double)(processed_size[gameType] * 100L) / total_size[gameType]), 2);
                }
                catch(Exception e)
                {
                    Logger.Exception(MethodBase.GetCurrentMethod(), e);
                    real_percent = 0.1;
                }



                TimeSpan timeElapsed = DateTime.Now - lastSpeedCalculateTime;
                // Speed is resampled only after updateDuration has elapsed and bytes have grown
                // since the last sample.
                if (timeElapsed >= updateDuration && processed_size[gameType] > lastProcessedSizeForSpeedCalc)
                {
                    // Bytes per second converted to megabits per second: 10 MiB over 5 seconds
                    // gives 2 MiB/s, or 16.
                    load_percent.speed = Convert.ToDouble((((float)(processed_size[gameType] - lastProcessedSizeForSpeedCalc) / timeElapsed.TotalSeconds) / 1024d / 1024d) * 8);
                    lastProcessedSizeForSpeedCalc = processed_size[gameType];
                    lastSpeedCalculateTime = DateTime.Now;

                    // Remaining MiB divided by MiB per second gives whole seconds left.
                    TimeSpan time_left = new TimeSpan(0, 0, Convert.ToInt32((((total_size[gameType] - processed_size[gameType]) / 1024f) / 1024f) / (load_percent.speed / 8)));
                    if(time_left.TotalSeconds < 50)
                    {
                        // Near the end, samples come every 2 seconds; nothing here restores the
                        // 5-second interval.
                        updateDuration = new TimeSpan(0, 0, 2);
                    }
                    load_percent.time_left = time_left.ToString();
                }
                else if(processed_size[gameType] == total_size[gameType])
                {
                    load_percent.speed = 0;
                    load_percent.time_left = TimeSpan.Zero.ToString();
                }

                load_percent.percent = real_percent;
                load_percent.bytes_downloaded = processed_size[gameType];
                load_percent.bytes_total = total_size[gameType];
                load_percent.files_left = files_left[gameType];

                // Out-of-range byte counts are reported as zero.
                if (load_percent.bytes_downloaded < 0 || load_percent.bytes_downloaded > load_percent.bytes_total)
                {
                    load_percent.bytes_downloaded = 0;
                }

                percent = JObject.FromObject(load_percent).ToString(Formatting.None);
            }
            catch(Exception e)
            {
                Logger.Exception(MethodBase.GetCurrentMethod(), e);
            }

            return percent;
        }
    }
}
